/*
 * Builds the fixed choices for recording email history, pairing each HistoryEmailRecordingOption
 * name as Id with its localized label: none, date/time and subject, those plus the message, or the
 * email as an attachment.
 */
using System.Collections.Generic;
using ActOutlookAddIn.Properties;

namespace ActOutlookAddIn.Services
{
    public class HistoryRecordingLookup : List<LookupOption>
    {
        public HistoryRecordingLookup()
        {
            Add(new LookupOption(HistoryEmailRecordingOption.None.ToString(), Resources.Preferences_None));
            Add(new LookupOption(HistoryEmailRecordingOption.DateTimeSubject.ToString(), Resources.Preferences_DateTimeSubject));
            Add(new LookupOption(HistoryEmailRecordingOption.DateTimeSubjectMessage.ToString(), Resources.Preferencs_DateTimeSubjectMessage));
            Add(new LookupOption(HistoryEmailRecordingOption.EmailAsAttachment.ToString(), Resources.Preferences_EmailAsAttachment));
        }
    }
}
