/*
 * Contract for recording mail and activities in Act. It keeps history, activity and priority type
 * caches that the Build methods fill, and adds history from a mail item. It also adds activity
 * occurrences, creates an activity from an Outlook item and deletes one by id.
 */
using Act.WebAPI.Contracts;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public interface IActivityService
    {
        Dictionary<string, HistoryType2> HistoryTypeCache { get; }
        List<ActivityType> ActivityTypeCache { get; }
        List<PriorityType> PriorityTypeCache { get; }

        Task<bool> BuildHistoryTypeCache();
        Task<bool> BuildActivityTypeCache();
        Task<bool> BuildPriorityTypeCache();

        /// <summary>
        /// The two history variants differ in contact type, EmbeddedContact versus Contact; both
        /// take the same recording, privacy and attachment flags.
        /// </summary>
        Task<string> AddContactHistory(EmailOrigination origination, IEnumerable<EmbeddedContact> contacts, OutlookApplication.MailItemData mailItemData, HistoryEmailRecordingOption historyEmailRecordingOption, bool allowEmailAttachments, bool isPrivate, bool isAutoAttach);
        Task<string> AddHistory(EmailOrigination emailOriginator, IEnumerable<Contact> contacts, OutlookApplication.MailItemData mailItemData, HistoryEmailRecordingOption historyEmailRecordingOption, bool allowEmailAttachments, bool isPrivate, bool isAutoAttach);

        Task<string> AddActivityOccurrence(ActivityOccurrence activityOccurrence);
        bool CreateActivity( object outlookItem, OptionsWrapper wrapper);
        Task<bool> DeleteActivtyFromActCalendar(string id);
    }
}
