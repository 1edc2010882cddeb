/*
 * Pairs an Outlook item identifier with an Act item identifier as two plain settable strings, with
 * no validation.
 */
namespace ActOutlookAddIn.Services
{
    public class AppointmentWatchItem
    {
        /// <summary>
        /// Leaves both identifiers null until they are assigned.
        /// </summary>
        public AppointmentWatchItem()
        {
        }

        public AppointmentWatchItem(string outlookItemId, string actItemId)
        {
            OutlookItemId = outlookItemId;
            ActItemId = actItemId;
        }

        public string OutlookItemId { get; set; }
        public string ActItemId { get; set; }
    }
}
