/*
 * Connects the Outlook add-in to the Act web API. It records emails as contact histories,
 * optionally uploading the saved message file as an attachment, creates or updates activities from
 * Outlook appointments, deletes activities, and fills three lookup caches. Failures in the API
 * calls are logged and turned into null, false or empty results rather than thrown. CreateActivity
 * looks for an existing activity by the appointment's global ID, edits it through a dialog or
 * fills it automatically, saves it, and registers the appointment with the appointment watcher so
 * a later delete in Outlook can be mirrored. The automatic path reads ActivityTypeCache by
 * position, so BuildActivityTypeCache must have succeeded first.
 */
using Act.WebAPI;
using Act.WebAPI.Contracts;
using Act.WebAPI.Repository;
using Microsoft.Office.Interop.Outlook;
using Resources = ActOutlookAddIn.Properties.Resources;
using Task = System.Threading.Tasks.Task;
using Exception = System.Exception;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Instrumentation;
using ActOutlookAddIn.Commands;
using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.WPF;

namespace ActOutlookAddIn.Services
{
    public class ActivityService : IActivityService
    {
        /// <summary>
        /// These are history type IDs sent as HistoryTypeID. The mail item's root folder and the
        /// auto-attach flag choose among them in AddContactHistory.
        /// </summary>
        private const int HISTORYTYPE2_EMAILAUTOATTACHED = 104;
        private const int HISTORYTYPE2_EMAILSENT = 16;
        private const int HISTORYTYPE2_EMAIL_ATTACHMENT = 102;
        private const string TypeName = "ActivityService";
        private ILogSupport _logSupport;
        private IApiClient _apiClient;
        private IAttachmentsClient _attachmentsClient;
        private IPreferenceService _preferenceService;
        private IContactService _contactService;

        /// <summary>
        /// Keyed by the type name upper-cased and trimmed. It is filled by BuildHistoryTypeCache,
        /// which only adds keys and never removes them.
        /// </summary>
        public Dictionary<string, HistoryType2> HistoryTypeCache { get; private set; }
            = new Dictionary<string, HistoryType2>();

        /// <summary>
        /// Replaced as a whole by BuildActivityTypeCache. CreateActivity's automatic path reads
        /// entries 1 and 2 by position.
        /// </summary>
        public List<ActivityType> ActivityTypeCache { get; private set; } = new List<ActivityType>();
        /// <summary>
        /// Once BuildPriorityTypeCache succeeds, this holds only active priorities ordered by Id. A
        /// non-empty list stops later builds from calling the API again.
        /// </summary>
        public List<PriorityType> PriorityTypeCache { get; private set; } = new List<PriorityType>();

        public ActivityService(IApiClient client, IAttachmentsClient attachments, IPreferenceService preferenceService,
            IContactService contacts, ILogSupport logSupport)
        {
            _logSupport = logSupport;
            _apiClient = client;
            _attachmentsClient = attachments;
            _preferenceService = preferenceService;
            _contactService = contacts;
        }

        /// <summary>
        /// Returns the new history ID. It returns string.Empty when there are no contacts or the
        /// option is None, and nothing is posted then. It returns null when an exception occurs
        /// before the post returns. If the attachment upload fails after the history was posted,
        /// the exception is logged and the already known ID is still returned.
        /// </summary>
        public async Task<string> AddContactHistory(EmailOrigination origination, IEnumerable<EmbeddedContact> contacts,
            OutlookApplication.MailItemData mailItemData,
            HistoryEmailRecordingOption historyEmailRecordingOption, bool allowEmailAttachments, bool isPrivate,
            bool isAutoAttach)
        {
            string historyId = null;
            _logSupport.BeginMethod(TypeName, "AddContactHistory");
            try
            {
                _logSupport.LogDebug(
                    $"MailItemRootFolder {mailItemData.MailItemRootFolder.ToString()} historyEmailRecordingOption {historyEmailRecordingOption.ToString()} isPrivate {isPrivate}");
                // The default time follows origination: received mail uses ReceivedTime, anything
                // else uses the SentOn date. The folder checks below can override it.
                var historyDateTime = origination == EmailOrigination.Recieved ? new DateTimeOffset(mailItemData.ReceivedTime) : GetSentOnDate(mailItemData.SentOn);
                // Mail outside Inbox and Sent keeps this attachment type. Example: an Inbox item
                // with isAutoAttach true gets 104 and ReceivedTime, while a Sent item gets 16 and
                // SentOn whatever the origination.
                int? historyTypeId = HISTORYTYPE2_EMAIL_ATTACHMENT;
                if (mailItemData.MailItemRootFolder == OutlookApplication.MailItemRootFolder.Inbox)
                {
                    historyTypeId = (isAutoAttach) ? HISTORYTYPE2_EMAILAUTOATTACHED : HISTORYTYPE2_EMAIL_ATTACHMENT;

                    historyDateTime = new DateTimeOffset(mailItemData.ReceivedTime);

                }
                else if (mailItemData.MailItemRootFolder == OutlookApplication.MailItemRootFolder.Sent)
                {
                    historyTypeId = HISTORYTYPE2_EMAILSENT;
                    historyDateTime = GetSentOnDate(mailItemData.SentOn);
                }


                _logSupport.LogDebug("build history");

                // Start and end are the same instant. Contacts are copied into new EmbeddedContact
                // objects carrying only Id and DisplayName.
                var history = new History
                {
                    Contacts =
                    contacts.Select(a => new EmbeddedContact {Id = a.Id, DisplayName = a.DisplayName}).ToList(),
                    EndTime = historyDateTime,
                    HistoryTypeID = historyTypeId,
                    IsPrivate = isPrivate,
                    StartTime = historyDateTime
                };

                // This is checked before the recording option, so an empty contact list returns
                // string.Empty even when the option is None.
                if (!history.Contacts.Any())
                {
                    _logSupport.LogDebug("No History Contacts");
                    return string.Empty;
                }

                // Both subject-only options set Regarding, and the message option also stores the
                // HTML body in Details. An option not listed here posts the history with neither
                // field set.
                switch (historyEmailRecordingOption)
                {
                    case HistoryEmailRecordingOption.DateTimeSubject:
                    case HistoryEmailRecordingOption.EmailAsAttachment:
                        history.Regarding = mailItemData.Subject;
                        break;
                    case HistoryEmailRecordingOption.DateTimeSubjectMessage:
                        history.Regarding = mailItemData.Subject;
                        history.Details = mailItemData.HTMLBody;
                        break;
                    case HistoryEmailRecordingOption.None:
                        return string.Empty;
                }

                _logSupport.LogDebug("HistoryPostAsync(history)");
                // Because of ConfigureAwait(false), the rest of the method, including the file
                // upload, may run off the calling thread.
                var historyResponse = await _apiClient.HistoryPostAsync(history).ConfigureAwait(false);
                _logSupport.LogDebug(
                    $"historyResponse.StatusCode {historyResponse.StatusCode} - Id {historyResponse.Result.Id}");
                // This is set before the upload, so a failed attachment still leaves an ID to
                // return.
                historyId = historyResponse.Result.Id;
                {
                    //Do Email Auto attachements if they are turned on
                    if (historyEmailRecordingOption == HistoryEmailRecordingOption.EmailAsAttachment &&
                        allowEmailAttachments)
                    {
                        _logSupport.LogDebug($"HistoryPostAsync({historyId}): EmailAsAttachment");
                        // There are two gates: the caller's allowEmailAttachments flag and the
                        // ALLOW_EMAIL_ATTACHMENTS preference. The preference is compared after
                        // upper-casing, so "true" or "True" also pass.
                        if (_preferenceService.Preferences["ALLOW_EMAIL_ATTACHMENTS"].Value.ToString().ToUpper() ==
                            "TRUE")
                        {
                            _logSupport.LogDebug($"HistoryPostAsync({historyId}): ALLOW_EMAIL_ATTACHMENTS");
                            _logSupport.LogDebug($"HistoryPostAsync({mailItemData.MSGFileName})");
                            // The saved message file must already exist at MSGFileName. It is
                            // opened read-only, streamed to the attachments endpoint for this
                            // history, and closed by the using block.
                            using (var stream = new System.IO.FileStream(mailItemData.MSGFileName,
                                System.IO.FileMode.Open, System.IO.FileAccess.Read))
                            {
                                // historyId is already set
                                await _attachmentsClient.HistoryPostAsync(historyId,
                                    new FileParameter(stream, mailItemData.MSGFileName,
                                        "application/x-www-form-urlencoded")).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            _logSupport.LogDebug(
                                $"HistoryPostAsync({historyId}): ALLOW_EMAIL_ATTACHMENTS does not allow EmailAsAttachment");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "AddContactHistory");
            }

            _logSupport.EndMethod(TypeName, "AddContactHistory");
            return historyId;
        }

        /// <summary>
        /// Example: DateTime.MinValue or any date in year 4501 returns the current local time, and
        /// any other value is wrapped as a DateTimeOffset unchanged.
        /// </summary>
        private DateTimeOffset GetSentOnDate(DateTime datetime)
        {
            if (datetime == DateTime.MinValue || datetime.Year == 4501)
            {
                return DateTime.Now;
            }

            return new DateTimeOffset(datetime);
        }

        /// <summary>
        /// Adapts API contacts to EmbeddedContact, using FullName as the display name. All
        /// recording rules and return values come from AddContactHistory.
        /// </summary>
        public async Task<string> AddHistory(EmailOrigination emailOriginator, IEnumerable<Act.WebAPI.Contracts.Contact> contacts,
            OutlookApplication.MailItemData mailItemData,
            HistoryEmailRecordingOption historyEmailRecordingOption, bool allowEmailAttachments, bool isPrivate,
            bool isAutoAttach)
        {
            var embContacts = contacts.Select(a => new EmbeddedContact {Id = a.Id, DisplayName = a.FullName}).ToList();

            return await AddContactHistory(emailOriginator, embContacts, mailItemData, historyEmailRecordingOption,
                allowEmailAttachments, isPrivate, isAutoAttach);
        }

        /// <summary>
        /// Posts a new activity and returns the ID the server assigns, or null if the call or
        /// reading its result throws.
        /// </summary>
        public async Task<string> AddActivityOccurrence(ActivityOccurrence activityOccurrence)
        {
            _logSupport.BeginMethod(TypeName, "AddActivityOccurrence");
            string activityOccurrenceId = null;
            try
            {
                _logSupport.LogDebug(
                    $"{activityOccurrence.ActivityTypeName} {activityOccurrence.Location} {activityOccurrence.Subject} {activityOccurrence.StartTime} {activityOccurrence.EndTime}");

                _logSupport.LogDebug("ContactPostAsync(contact)");
                ApiResponse<ActivityOccurrence> response = await _apiClient.ActivitiesPostAsync(activityOccurrence).ConfigureAwait(false);
                _logSupport.LogDebug(
                    $"contactResponse.StatusCode {response.StatusCode} - Id {response.Result.Id}");
                activityOccurrenceId = response.Result.Id;
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "AddActivityOccurrence");
            }

            _logSupport.EndMethod(TypeName, "AddActivityOccurrence");

            return activityOccurrenceId;
        }


        /// <summary>
        /// Follows the same flow as AddActivityOccurrence but sends a PUT addressed by the
        /// occurrence's own Id. The object must therefore carry the server ID, as it does when
        /// fetched by GetActivityByExternalId.
        /// </summary>
        public async Task<string> UpdateActivityOccurrence(ActivityOccurrence activityOccurrence)
        {
            _logSupport.BeginMethod(TypeName, "UpdateActivityOccurrence");
            string activityOccurrenceId = null;
            try
            {
                _logSupport.LogDebug(
                    $"{activityOccurrence.ActivityTypeName} {activityOccurrence.Location} {activityOccurrence.Subject} {activityOccurrence.StartTime} {activityOccurrence.EndTime}");

                _logSupport.LogDebug("ContactPostAsync(contact)");
                ApiResponse<ActivityOccurrence> response = await _apiClient.ActivitiesPutAsync(activityOccurrence.Id, activityOccurrence).ConfigureAwait(false);
                _logSupport.LogDebug(
                    $"contactResponse.StatusCode {response.StatusCode} - Id {response.Result.Id}");
                activityOccurrenceId = response.Result.Id;
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "UpdateActivityOccurrence");
            }

            _logSupport.EndMethod(TypeName, "UpdateActivityOccurrence");

            return activityOccurrenceId;
        }


        /// <summary>
        /// Every return statement yields true, so the result does not report whether an activity
        /// was saved. Only appointment items reach the try block, and only they are released in its
        /// finally. Other objects return at once without being released. An exception from reading
        /// the appointment or its recipients before the try propagates to the caller.
        /// </summary>
        public bool CreateActivity(object outlookItem, OptionsWrapper wrapper)
        {
            _logSupport.BeginMethod(TypeName, "CreateActivity");
            string body = string.Empty;
            string subject = string.Empty;
            string globalIdentifier = string.Empty;
            string appointmentId = string.Empty;

            DateTime appWhen = DateTime.Now;
            List<string> addressList = new List<string>();
            AppointmentItem appItem = null;

            if (outlookItem is AppointmentItem)
            {
                appItem = (AppointmentItem) outlookItem;
                appointmentId = appItem.EntryID;
                globalIdentifier = appItem.GlobalAppointmentID;
                appWhen = appItem.Start;

                Recipients recipients = appItem.Recipients;
                if (recipients.Count > 0)
                {
                    // Outlook collections are 1-based, hence 1 through Count. Each recipient's
                    // address entry is resolved to its first email address, and a failing
                    // recipient is logged and skipped so the others are still collected.
                    for (var i = 1; i <= recipients.Count; i++)
                    {
                        try
                        {
                            Recipient rec = recipients[i];
                            AddressEntry entry = rec.AddressEntry;
                            addressList.Add(OutlookApplication.DeconstructAddressEntry(entry).First().EmailAddress);
                            Marshal.ReleaseComObject(entry);
                            Marshal.ReleaseComObject(rec);
                        }
                        catch (Exception e)
                        {
                            _logSupport.LogError(e, "CreateActivity");
                        }
                    }
                }
                Marshal.ReleaseComObject(recipients);

                subject = appItem.Subject;
                body = appItem.Body;
            }
            else
            {
                return true;
            }

            try
            {
                // The None option stops here, before any API call.
                AppointmentEditCreateOption editAndCreate = wrapper.AppointmentEditCreateOptions;
                if (editAndCreate == AppointmentEditCreateOption.None)
                    return true;

                var isUpdate = false;
                // Blocks on the lookup. A found activity is updated in place; otherwise a new one
                // starts with Medium priority and uncleared flags.
                var activityOccurrence = GetActivityByExternalId(globalIdentifier);
                if (activityOccurrence != null)
                {
                    isUpdate = true;
                }
                else
                {
                    activityOccurrence = new ActivityOccurrence()
                    {
                        ActivityPriorityName = "Medium",
                        IsAlarmCleared = false,
                        IsCleared = false
                    };
                }

                // Stamping the global appointment ID lets a later run of this method find the same
                // activity and update it instead of creating another.
                activityOccurrence.ExternalId = globalIdentifier;

                // Blocks until contacts matching the recipient addresses are returned. They become
                // the dialog's invitees or the activity's contacts.
                List<Act.WebAPI.Contracts.Contact> contacts =
                    _contactService.GetContactsFromEmail(addressList, null).Result;

                _logSupport.LogDebug("CreateActivity_Click * Creating an Activity");
                // The view model is filled on both paths, but only the edit path shows the dialog
                // and copies its values back.
                CreateActivity dlg =  new CreateActivity();
                CreateActivityViewModel vm = dlg.ViewModel;

                //Activity Title
                vm.Regarding = subject;
                vm.Details = body;

                //Activity Time
                vm.AllDay = appItem.AllDayEvent;
                vm.Location = appItem.Location;
                vm.SetTimeRange(appItem.Start, appItem.End);

                foreach(Act.WebAPI.Contracts.Contact contact in contacts)
                    vm.Invitees.Add(contact);

                if (editAndCreate == AppointmentEditCreateOption.EditAndCreate)
                {
                    bool? dlgResult = dlg.ShowDialog(true);
                    
                    // return if dialogResult == NO or ESCAPE
                    if (dlgResult.GetValueOrDefault() == false)
                        return true;
                    activityOccurrence.InitializeFromVm(vm);
                }
                else
                {
                    //Populate the activity
                    if (contacts.Count == 0)
                    {
                        _logSupport.LogDebug("No matching contacts to insert activity with");
                        return true;
                    }

                    activityOccurrence.Subject = subject;
                    activityOccurrence.Details = body;
                    List<EmbeddedActivityContact> embeddedActivityContacts = new List<EmbeddedActivityContact>();

                    foreach (Act.WebAPI.Contracts.Contact contact in contacts)
                        embeddedActivityContacts.Add(new EmbeddedActivityContact
                            {Id = contact.Id, DisplayName = contact.FullName});

                    activityOccurrence.Contacts = embeddedActivityContacts;
                    activityOccurrence.StartTime = appItem.Start;
                    activityOccurrence.Location = appItem.Location;


                    // All-day appointments become timeless with no end time set and take the cache
                    // entry at index 2; others keep their end time and take index 1. Indexing
                    // needs ActivityTypeCache to hold at least three entries; otherwise the throw
                    // is caught and logged below and nothing is saved.
                    if (appItem.AllDayEvent == true)
                    {
                        activityOccurrence.IsTimeless = true;

                        var types = ActivityTypeCache;
                        activityOccurrence.ActivityTypeId = types[2].Id;
                        activityOccurrence.ActivityTypeName = types[2].Name;
                    }
                    else
                    {
                        activityOccurrence.EndTime = appItem.End;

                        var types = ActivityTypeCache;
                        activityOccurrence.ActivityTypeId = types[1].Id;
                        activityOccurrence.ActivityTypeName = types[1].Name;
                    }
                }

                // Blocks on the async save. A null ID means the save failed and was logged, so no
                // watch or notification follows.
                var activityId = isUpdate
                    ? UpdateActivityOccurrence(activityOccurrence).Result
                    : AddActivityOccurrence(activityOccurrence).Result;

                if (activityId != null)
                {
                    // Registers the appointment's EntryID against the activity ID. AddWatchItem
                    // ignores an EntryID already watched, so an update does not add a second
                    // entry.
                    var watcher = ServiceContainer.Current.Get<IAppointmentWatcher>();
                    watcher?.AddWatchItem(appointmentId, activityId);

                    if (isUpdate)
                    {
                        ServiceContainer.Notifications.ShowNotification(Properties.Resources.UpdateActivityCaption,
                            Properties.Resources.ActivityUpdated);
                    }
                    else
                    {
                        ServiceContainer.Notifications.ShowNotification(Properties.Resources.CreateActivityCaption,
                            Properties.Resources.ActivityCreated);
                    }
                }
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "CreateActivity");
            }
            finally
            {
                Marshal.ReleaseComObject(outlookItem);
            }

            return true;
        }


        /// <summary>
        /// OK, NoContent and NotFound all count as deleted, so an activity already gone from the
        /// server still lets ScanForDeletes drop its watch entry. Other statuses and exceptions
        /// return false.
        /// </summary>
        public async Task<bool> DeleteActivtyFromActCalendar(string id)
        {
            ApiResponse<object> response = null;
            try
            {
                response = await _apiClient.ActivitiesDeleteAsync(id);
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent ||
                    response.StatusCode == HttpStatusCode.NotFound)
                    return true;
            }
            catch (Exception)
            {
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Blocks on the lookup by global appointment ID and returns the first match on OK. Other
        /// statuses, errors, and an empty OK result (whose indexing throws) give null after
        /// logging.
        /// </summary>
        private ActivityOccurrence GetActivityByExternalId(string globalId)
        {
            try
            {
                var response = _apiClient.ActivityGetByGlobalIdAsync(globalId).Result;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return response.Result[0];
                }
            }
            catch (Exception e)
            {
                _logSupport.LogError(e, "GetActivityByExternalId");
            }

            return null;
        }

        /// <summary>
        /// Adds each type under its upper-cased, trimmed name, and when two names collide after
        /// that the first one is kept. Example: "Email " and "EMAIL" both map to the key EMAIL. If
        /// the request throws, false is returned and entries already in the cache stay.
        /// </summary>
        public async Task<bool> BuildHistoryTypeCache()
        {
            bool success = false;
            _logSupport.BeginMethod(TypeName, "BuildHistoryTypeCache");
            try
            {
                var response = await _apiClient.HistoryTypesGetAsync().ConfigureAwait(false);
                // get the HistoryTypes and build the HistoryTypecache
                foreach (var type in response.Result)
                {
                    var key = type.Name.ToUpper().Trim();
                    if (!HistoryTypeCache.Keys.Contains(key))
                    {
                        HistoryTypeCache.Add(key, type);
                    }
                }

                success = true;
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "BuildHistoryTypeCache");
            }
            _logSupport.EndMethod(TypeName, "BuildHistoryTypeCache");
            return success;

        }

        /// <summary>
        /// Replaces the whole list on success. On failure the previous list stays and false is
        /// returned.
        /// </summary>
        public async Task<bool> BuildActivityTypeCache()
        {
            bool success = false;
            _logSupport.BeginMethod(TypeName, "BuildActivityTypeCache");
            try
            {
                var response = await _apiClient.ActivityTypesGetAsync().ConfigureAwait(false);
                ActivityTypeCache = response.Result.ToList();

                success = true;
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "BuildActivityTypeCache");
            }
            _logSupport.EndMethod(TypeName, "BuildActivityTypeCache");
            return success;
        }

        /// <summary>
        /// Skips the API when the cache already has entries. A null IsActive counts as inactive,
        /// and a null Id sorts as 0.
        /// </summary>
        public async Task<bool> BuildPriorityTypeCache()
        {
            if (PriorityTypeCache.Count > 0)
                return true;

            bool success = false;
            _logSupport.BeginMethod(TypeName, "BuildPriorityTypeCache");
            try
            {
                var response = await _apiClient.ActivityPrioritiesGetAsync(CancellationToken.None).ConfigureAwait(false);
                PriorityTypeCache = response.Result.Where(p => p.IsActive.GetValueOrDefault()).OrderBy(p => p.Id.GetValueOrDefault()).ToList();
                success = true;
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "BuildPriorityTypeCache");
            }
            _logSupport.EndMethod(TypeName, "BuildPriorityTypeCache");
            return success;
        }
    }
}
