namespace ActOutlookAddIn
{
    public class Utility
    {
        /// <summary>
        /// Empty class: it has no members, and the constructor does nothing.
        /// </summary>
        public Utility()
        {
        }
    }
}
