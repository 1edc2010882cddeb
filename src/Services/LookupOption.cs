/*
 * Pairs an option identifier with the text shown for it; both lookup lists use it as their item
 * type.
 */
namespace ActOutlookAddIn.Services
{
    public class LookupOption
    {
        public LookupOption(string id, string displayText)
        {
            Id = id;
            DisplayText = displayText;
        }

        public string Id { get; set; }

        public string DisplayText { get; set; }
    }
}
