/*
 * Builds the fixed contact choices From, To, CC and All, each pairing the HistoryContactsOption
 * name as Id with its localized label.
 */
using System.Collections.Generic;
using ActOutlookAddIn.Properties;

namespace ActOutlookAddIn.Services
{
    public class HistoryContactOptions : List<LookupOption>
    {
        public HistoryContactOptions()
        {
            // The list keeps the order of these calls.
            Add(new LookupOption(HistoryContactsOption.From.ToString(), Resources.Preferences_From));
            Add(new LookupOption(HistoryContactsOption.To.ToString(), Resources.Preferences_To));
            Add(new LookupOption(HistoryContactsOption.CarbonCopy.ToString(), Resources.Preferences_CC));
            Add(new LookupOption(HistoryContactsOption.All.ToString(), Resources.Preferences_All));
        }
    }
}
