/*
 * Pairs Outlook item ids with Act item ids and scans Outlook for deletions.
 */
using Microsoft.Office.Interop.Outlook;

namespace ActOutlookAddIn.Services
{
    public interface IAppointmentWatcher
    {
        void AddWatchItem(string outlookItemId, string actItemId);
        void ScanForDeletes(Microsoft.Office.Interop.Outlook.Application application);
    }
}
