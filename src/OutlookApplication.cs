/*
 * Watches Outlook application events and turns sent mail, received mail and accepted meeting
 * invitations into history or activity records in the primary database, using services from
 * ServiceContainer. Static fields hold the Outlook application, session, window wrapper lists and
 * email accounts, so every instance and every static helper works on the same objects. Mail events
 * first pass a one-minute entry-ID cache so one message reported by several events is handled
 * once. They then check the recording preferences and copy the COM MailItem into a MailItemData on
 * the event thread; received mail is recorded on a background task. Recipient helpers flatten
 * distribution lists into RecipientInfo values, and Quit releases the shared COM objects.
 */
using Act.WebAPI;
using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.Properties;
using ActOutlookAddIn.Services;
using Microsoft.Office.Tools.Outlook;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Outlook = Microsoft.Office.Interop.Outlook;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using DialogResult = System.Windows.Forms.DialogResult;
using Point = System.Drawing.Point;

namespace ActOutlookAddIn
{
    public partial class OutlookApplication
    {
        /// <summary>
        /// Source name passed to Log.BeginMethod and Log.EndMethod so entries from this class can
        /// be grouped.
        /// </summary>
        private const string TypeName = "OutlookApplication";
        /// <summary>
        /// Shared Outlook application object, read by ActiveExplorer and the Application property
        /// and released last in OutlookApplication_Quit.
        /// </summary>
        internal static Microsoft.Office.Interop.Outlook.Application m_Application;
        /// <summary>
        /// Shared session, used to resolve entry IDs from NewMailEx, to read the current user and
        /// to build a recipient when a sender has no address entry.
        /// </summary>
        internal static Microsoft.Office.Interop.Outlook.NameSpace m_Session;
        internal static Microsoft.Office.Interop.Outlook.Explorers m_Explorers;
        /// <summary>
        /// One wrapper per open Explorer, added in OutlookApplication_NewExplorer and removed in
        /// OutlookApplication_ExplorerClose; FindOutlookExplorer searches it by object reference.
        /// </summary>
        internal static List<OutlookExplorer> m_ExplorerWindows;
        internal static Microsoft.Office.Interop.Outlook.Inspectors m_Inspectors;
        /// <summary>
        /// One wrapper per open Inspector, kept in step by OutlookApplication_NewInspector and
        /// OutlookApplication_InspectorClose.
        /// </summary>
        internal static List<OutlookInspector> m_InspectorWindows;
        /// <summary>
        /// Accounts matched by StoreId against the store of a mail or appointment folder; their
        /// folder-tree ID lists decide whether a message sits under Sent or Inbox. Each is released
        /// on quit.
        /// </summary>
        internal static List<EmailAccount> m_emailAccounts;
        private static readonly ILogSupport Log = ServiceContainer.Current.Get<ILogSupport>();
        
        /// <summary>
        /// Calls Outlook's ActiveExplorer on every read, so the result follows whichever explorer
        /// is active at that moment.
        /// </summary>
        public static Microsoft.Office.Interop.Outlook.Explorer ActiveExplorer => m_Application.ActiveExplorer();

        /// <summary>
        /// Cached contact email field names; null or an empty list means the next EmailFields call
        /// loads them again.
        /// </summary>
        private List<string> _fields;

        /// <summary>
        /// Returns the names of the contact email fields. The first non-empty result is kept and
        /// later calls return it without reaching the server, so fields added on the server
        /// afterwards are not seen until this instance is recreated. An empty result is not kept,
        /// so the next call tries again.
        /// </summary>
        public async Task<List<string>> EmailFields()
        {
            Log.BeginMethod(TypeName, nameof(EmailFields));
            
            if (_fields != null && _fields.Count > 0)
                return _fields;

            // Each step below reads the primary database from the service container at call time
            // rather than keeping it.
            ActDatabase database = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;

            // make sure the latest custom fields, entities, etc are loaded from the server
            try
            {
                // A failed refresh is only logged; the field query below still runs against
                // whatever the database already has cached.
                await database.RefreshServerCache();
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(EmailFields));
            }
            
            List<Act.WebAPI.Repository.Field> dbFields = await database.Contacts.GetContactEmailFields(database.CancellationToken);

            _fields = dbFields.Select(f => f.name).ToList();
            
            Log.EndMethod(TypeName, nameof(EmailFields));
            
            return _fields;
        }
        
        /// <summary>
        /// Runs when Outlook quits. The appointment scan must run while Application is still live,
        /// which is why it comes before the release steps in finally. The finally block releases
        /// accounts and COM objects even when the scan or list clearing throws.
        /// </summary>
        private void OutlookApplication_Quit()
		{
            try
            {
                Log.LogDebug(">>OutlookApplication_Quit");
                IAppointmentWatcher appointmentWatcher = ServiceContainer.Current.Get<IAppointmentWatcher>();
                appointmentWatcher?.ScanForDeletes(Application);
                m_InspectorWindows.Clear();
                m_ExplorerWindows.Clear();
                Log.LogDebug("<<OutlookApplication_Quit");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(OutlookApplication_Quit));
            }
            finally
            {
                foreach (EmailAccount account in m_emailAccounts)
                {
                    account.Release();
                }

                // Inspectors and explorers are released before the application object they were
                // obtained from.
                _ReleaseComObject(m_Inspectors);
                _ReleaseComObject(m_Explorers);
                _ReleaseComObject(m_Application);

                // Forcing a collection and waiting for finalizers lets remaining runtime callable
                // wrappers drop their COM references before Outlook finishes shutting down.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

		/// <summary>
		/// Runs for each new Explorer window. The ribbon is invalidated so it asks its callbacks
		/// for state again. A wrapper is created and tracked only when none exists for this
		/// explorer, so a repeated event for the same window adds no duplicate. The Close
		/// subscription is what later removes the wrapper.
		/// </summary>
		private void OutlookApplication_NewExplorer(Outlook.Explorer explorer)
		{
            OutlookExplorer ow = null;
            try
            {
                Log.LogDebug(">>OutlookApplication_NewExplorer");
                // The null-conditional chain skips invalidation when the ribbon or its RibbonUI is
                // not loaded yet.
                Globals.Ribbons.ActRibbon?.RibbonUI?.Invalidate();
                if (null == (ow = OutlookApplication.FindOutlookExplorer(explorer)))
                {
                    ow = new OutlookExplorer(explorer);
                    Log.LogDebug($"OutlookApplication_NewExplorer: {ow.Explorer.GetHashCode()}");
                    OutlookApplication.m_ExplorerWindows.Add(ow);
                    ow.Close += new EventHandler(OutlookApplication_ExplorerClose);
                }
                Log.LogDebug("<<OutlookApplication_NewExplorer");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(OutlookApplication_NewExplorer));
            }
            finally
            {
                ow = null;
            }
		}

		/// <summary>
		/// Runs when a tracked explorer wrapper closes. The sender must be an OutlookExplorer; any
		/// other sender makes the cast throw, and that is only logged.
		/// </summary>
		private void OutlookApplication_ExplorerClose(object sender, EventArgs e)
		{
            OutlookExplorer ow = null;
            try
            {
                Log.LogDebug(">>OutlookApplication_ExplorerClose");
                ow = (OutlookExplorer)sender;
                Log.LogDebug($"OutlookApplication_ExplorerClose({ow.Explorer.GetHashCode()})");
                // A new delegate over the same target and method compares equal to the one added,
                // so this removes the original subscription.
                ow.Close -= new EventHandler(OutlookApplication_ExplorerClose);
                OutlookApplication.m_ExplorerWindows.Remove(ow);
                Log.LogDebug($"<<OutlookApplication_ExplorerClose({ow.Explorer.GetHashCode()})");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(OutlookApplication_ExplorerClose));
            }
            finally
            {
                ow = null;
            }
		}

		/// <summary>
		/// Runs for each new Inspector window and follows the same pattern as
		/// OutlookApplication_NewExplorer: invalidate the ribbon, then wrap and track the inspector
		/// only when it is not tracked yet.
		/// </summary>
		private void OutlookApplication_NewInspector(Outlook.Inspector inspector)
		{
            OutlookInspector ow = null;
            try
            {
                Log.LogDebug(">>OutlookApplication_NewInspector");
                Globals.Ribbons.ActRibbon?.RibbonUI?.Invalidate();
                if (null == (ow = OutlookApplication.FindOutlookInspector(inspector)))
                {
                    ow = new OutlookInspector(inspector);
                    Log.LogDebug($"OutlookApplication_NewInspector({ow.Inspector.GetHashCode()})");
                    OutlookApplication.m_InspectorWindows.Add(ow);
                    ow.Close += new EventHandler(OutlookApplication_InspectorClose);
                }
                // Runs for both new and already-tracked inspectors, because ow holds either the
                // found or the created wrapper.
                Log.LogDebug($"<<OutlookApplication_NewInspector({ow.Inspector.GetHashCode()})");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(OutlookApplication_NewInspector));
            }
            finally
            {
                ow = null;
            }
		}

		/// <summary>
		/// Undoes OutlookApplication_NewInspector for the closing wrapper: unsubscribes it and
		/// removes it from m_InspectorWindows. A sender of another type is logged as an error.
		/// </summary>
		private void OutlookApplication_InspectorClose(object sender, EventArgs e)
		{
            OutlookInspector ow = null;
            try
            {
                Log.LogDebug(">>OutlookApplication_InspectorClose");
                ow = (OutlookInspector)sender;
                Log.LogDebug($"OutlookApplication_InspectorClose({ow.Inspector.GetHashCode()})");
                ow.Close -= new EventHandler(OutlookApplication_InspectorClose);
                OutlookApplication.m_InspectorWindows.Remove(ow);
                Log.LogDebug($"<<OutlookApplication_InspectorClose({ow.Inspector.GetHashCode()})");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(OutlookApplication_InspectorClose));
            }
            finally
            {
                ow = null;
            }
		}

		/// <summary>
		/// Event hooks are installed here, after MAPI logon completes; a failure in HookEvents is
		/// logged and not rethrown.
		/// </summary>
		private void OutlookApplication_MAPILogonComplete()
        {
            try
            {
                Log.LogDebug($">>{nameof(OutlookApplication_MAPILogonComplete)}({m_Application.GetHashCode()})");

                HookEvents();

                Log.LogDebug($"<<{nameof(OutlookApplication_MAPILogonComplete)}({m_Application.GetHashCode()})");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(OutlookApplication_MAPILogonComplete));
            }
        }

        /// <summary>
        /// Records a mail that was added to sent items. Items of any other type are ignored.
        /// Recording runs on the event thread and blocks it, because AddSentEmailToHistory waits on
        /// its server calls with .Result and may show a modal dialog.
        /// </summary>
        private void SentItems_Add(object item)
        {
            try
            {
                Log.LogDebug($">>OutlookApplication_ItemSend({m_Application.GetHashCode()}, {item.GetHashCode()}");

                if (!(item is Outlook.MailItem m))
                {
                    Log.LogDebug("OutlookApplication_ItemSend: not Outlook.MailItem");
                    return;
                }

                IPreferenceService preferences = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase.Preferences;
                // The None option means no sent-mail history is recorded. The recording options are
                // refreshed first so the next send sees current preferences.
                if (preferences.HistoryRecordOption == (int)HistoryEmailRecordingOption.None)
                {
                    // With recording off, the stored recording options are refreshed before
                    // returning, so the next send reads current values.
                    preferences.SetRecordingOptions();
                    Log.LogDebug("OutlookApplication_ItemSend: AASentHistoryType = None");
                    return;
                }

                // Building MailItemData reads the COM item on this thread and writes a temporary
                // .msg copy of the message.
                MailItemData d = new MailItemData(m);
                Log.LogDebug($"OutlookApplication_ItemSend: {d.SentOn} {d.Subject}, {d.Originator.EmailAddress}");
                AddSentEmailToHistory(d);
                
                Log.LogDebug($"<<OutlookApplication_ItemSend({m_Application.GetHashCode()}, {item.GetHashCode()}");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(SentItems_Add));
            }
        }

        /// <summary>
        /// Records a newly delivered mail. The entry ID is resolved through the session, and
        /// results that are not MailItem are ignored. The cache check comes before the preference
        /// check, so the ID is remembered even when received recording is off.
        /// </summary>
        private void OutlookApplication_NewMailEx(string entryId)
        {
            try
            {
                Log.LogDebug($">>OutlookApplication_NewMailEx({m_Application.GetHashCode()}): entryID = {entryId}");

                if (!(m_Session.GetItemFromID(entryId) is Outlook.MailItem m))
                    return;
                
                Log.LogDebug($"OutlookApplication_NewMailEx(item {m.GetHashCode()})");
                // MailItemIsCached also adds the ID. A message reported by both NewMailEx and
                // OutlookItems_ItemAdd within the cache window is therefore recorded only once.
                if (MailItemIsCached(m))
                    return;
                
                if (HistoryRecordingOptions.GetPrimaryPreferences().ReceivedEmailHistoryType == HistoryEmailRecordingOption.None)
                {
                    Log.LogDebug("OutlookApplication_NewMailEx: AARcvdHistoryType = None");
                    return;
                }

                MailItemData d = new MailItemData(m);
                Log.LogDebug($"OutlookApplication_NewMailEx: {d.ReceivedTime} {d.Subject}, {d.Originator.EmailAddress}");

                // Received mail is recorded off the UI thread. MailItemData is built beforehand on
                // this thread, because the COM MailItem must be read there. A failure is logged.
                Task.Run(() => AddReceivedEmailToHistory(d))
                    .ContinueWith(t => Log.LogError(t.Exception, nameof(AddReceivedEmailToHistory)), TaskContinuationOptions.OnlyOnFaulted);

                Log.LogDebug($"<<OutlookApplication_NewMailEx({m_Application.GetHashCode()})");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(OutlookApplication_NewMailEx));
            }
        }

        /// <summary>
        /// Handles an item added to a watched folder. Mail goes through the same cache, preference
        /// and background recording path as NewMailEx. Appointments go to
        /// AddInsertedAppointmentToActivity, and other item types are only logged.
        /// </summary>
        private void OutlookItems_ItemAdd(object item)
        {
            try
            {
                Log.LogDebug($">>OutlookItems_ItemAdd({m_Application.GetHashCode()}, {item.GetHashCode()})");

                if (item is Outlook.MailItem m)
                {
                    if (MailItemIsCached(m))
                        return;

                    // Unlike NewMailEx, the snapshot, including its temporary .msg file, is built
                    // before the preference check.
                    MailItemData d = new MailItemData(m);
                    Log.LogDebug($"OutlookItems_ItemAdd: {d.ReceivedTime} {d.Subject}, {d.Originator.EmailAddress}");

                    if (HistoryRecordingOptions.GetPrimaryPreferences().ReceivedEmailHistoryType == HistoryEmailRecordingOption.None)
                    {
                        Log.LogDebug("OutlookItems_ItemAdd: AARcvdHistoryType = None");
                        return;
                    }

                    Task.Run(() => AddReceivedEmailToHistory(d))
                        .ContinueWith(t => Log.LogError(t.Exception, nameof(AddReceivedEmailToHistory)), TaskContinuationOptions.OnlyOnFaulted);
                    // Returning here means the closing log line below is written only for non-mail
                    // items.
                    return;
                }
                else if (item is Outlook.AppointmentItem appointment)
                {
                    // The created or not-created result is not used here.
                    AddInsertedAppointmentToActivity(appointment);
                }
         
                Log.LogDebug($"<<OutlookItems_ItemAdd({m_Application.GetHashCode()}, {item.GetHashCode()})");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, nameof(OutlookItems_ItemAdd));
            }
        }

        /// <summary>
        /// Creates an activity for an appointment added to a calendar of a known account. It
        /// returns false when the parent is not a Folder, when its store matches no account, or
        /// when no activity is created. It returns true without creating anything when the
        /// account's own address is the organizer.
        /// </summary>
        private bool AddInsertedAppointmentToActivity(Outlook.AppointmentItem item)
        {
            Outlook.Folder folder = item.Parent as Outlook.Folder;
            if (folder == null)
                return false;

            string storeId = folder.StoreID;

            EmailAccount email = m_emailAccounts.FirstOrDefault(a => a.StoreId == storeId);

            if (email == null)
                return false;

            const string svcName = "AddInsertedAppointmentToActivity";
            Log.BeginMethod(TypeName, svcName);

            // Plain string equality with ActiveEmail, so the organizer address must match exactly,
            // including case.
            string organizer = item.GetOrganizer().Address;

            if (organizer == email.ActiveEmail)
            {
                // this is something that was created in a calendar and you
                // invited other people ... not an inserted appointment
                return true;
            }

            bool created = false;

            // is this an appointment with an acceptable response status?
            if (item.ResponseRequested && item.ResponseStatus == Outlook.OlResponseStatus.olResponseAccepted)
            {
                ActDatabase database = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;
                IActivityService activityService = database.Activities;
            
                created = activityService.CreateActivity(item, HistoryRecordingOptions.GetPrimaryPreferences());
            }

            Log.EndMethod(TypeName, svcName);
            return created;
        }
        
        /// <summary>
        /// Records a sent mail as history. Recipients are To, CC and BCC, plus the originator
        /// unless that is the current user, and the current user is removed if the preference says
        /// so. Matched contacts get one history record; unmatched addresses can be shown in a
        /// dialog. Every server call is awaited synchronously with .Result, and the method returns
        /// true on every path that does not throw.
        /// </summary>
        private bool AddSentEmailToHistory(MailItemData mailItemData)
        {
            ActDatabase hostDatabase = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;
            IActivityService activityService = hostDatabase.Activities;
            OptionsWrapper prefs = new OptionsWrapper(hostDatabase);

            Log.LogDebug($">>{nameof(AddSentEmailToHistory)}");
            IPreferenceService database = hostDatabase.Preferences;
            HistoryEmailRecordingOption option = (HistoryEmailRecordingOption)database.HistoryRecordOption;

            if (option == HistoryEmailRecordingOption.None)
                return true;

            // This is the same list object as mailItemData.All, so the Add and RemoveAll below
            // also change the MailItemData.
            List<RecipientInfo> recips = mailItemData.All;

            // When the lookup fails, EmailAddress stays null. The ordinal comparison then differs
            // from any non-null originator address, so the originator is added.
            RecipientInfo currentUser = new RecipientInfo();
            try
            {
                currentUser = GetCurrentOutlookUserEmail();
            }
            catch (Exception ex)
            {
                Log.LogDebug("Error GetCurrentOutlookUserEmail(): " + ex.Message + ex.StackTrace);
            }

            // no duplicates, and don't accidentally add the originator twice
            if (mailItemData.Originator != null)
            {
                if (string.Compare(currentUser.EmailAddress, mailItemData.Originator.EmailAddress, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    recips.Add(mailItemData.Originator);
                }
            }

            // If we're supposed to remove our own address ...
            bool removeMyName = prefs.SentExcludeMyRecord;
            // Both operands are plain bools, so & gives the same result as && here.
            if (currentUser.EmailAddress != null & removeMyName)
            {
                Log.LogDebug($"{nameof(AddSentEmailToHistory)}: Removing {currentUser.EmailAddress}");
                // Removes every entry that matches the user's address ignoring case, including
                // repeats from To, CC and BCC.
                recips.RemoveAll(ri => String.Compare(ri.EmailAddress, currentUser.EmailAddress, StringComparison.OrdinalIgnoreCase) == 0);
            }

            // An address that appears more than once, such as in both To and CC, stays repeated
            // here. If it matches no contact, the loop below adds one unmatched entry for each
            // repeat.
            List<string> emails = recips.Select(c => c.EmailAddress).ToList();
            List<string> fields = EmailFields().Result;
            List<Act.WebAPI.Contracts.Contact> contacts = hostDatabase.Contacts.GetContactsFromEmail(emails, fields).Result;
            List<Act.WebAPI.Contracts.Contact> unmatchedContacts = new List<Act.WebAPI.Contracts.Contact>();
            foreach (string email in emails)
            {
                // Addresses from RecipientInfo are already lower case; the comparison ignores case
                // so contact addresses with capitals still match.
                Act.WebAPI.Contracts.Contact exists =
                    contacts.FirstOrDefault(c => string.Compare(c.EmailAddress, email, StringComparison.InvariantCultureIgnoreCase) == 0);

                if (exists == null)
                    unmatchedContacts.Add(new Act.WebAPI.Contracts.Contact() { EmailAddress = email });
            }

            // History is written only when at least one contact matched; the user filter below
            // runs after this check.
            if (contacts.Count > 0)
            {
                Log.LogDebug($"{nameof(AddSentEmailToHistory)} * contacts {emails.Count()}");

                // Privacy is read before SetRecordingOptions refreshes the options.
                bool viewOnlyToUser = database.IsHistoryPrivate;
                database.SetRecordingOptions();
                if (!prefs.AllowUserToUserHistoryAttachments)
                {
                    contacts.RemoveAll(c => c.IsUser.GetValueOrDefault());
                }

                // Blocks until the history record is created; the returned ID is only logged.
                string historyId = activityService.AddHistory(EmailOrigination.Sent, contacts, mailItemData, option, prefs.AdminAllowEmailAttachments,
                    viewOnlyToUser, false).Result;
            
                Log.LogDebug(historyId != null, $"{nameof(AddSentEmailToHistory)} * historyId: {historyId}");
            }
            else
            {
                Log.LogDebug($"{nameof(AddSentEmailToHistory)} * No contacts matched");
            }

            // The action list starts empty; the dialog receives it through the view model.
            if (prefs.NotifyNonExistingContacts && unmatchedContacts.Count > 0)
            {
                List<CreateAction> mailActions = new List<CreateAction>();
                ProcessUnmatched(contacts, unmatchedContacts, mailItemData, mailActions);
            }

            Log.LogDebug($"<<{nameof(AddSentEmailToHistory)}");
            return true;
        }

        /// <summary>
        /// Shows a modal AttachResultDialog listing matched and unmatched contacts for the mail,
        /// with history type, privacy and subject taken from current preferences. It returns only
        /// after the dialog closes, which happens when the view model raises CloseRequested or the
        /// user closes the window.
        /// </summary>
        private void ProcessUnmatched(List<Act.WebAPI.Contracts.Contact> contacts, List<Act.WebAPI.Contracts.Contact> unmatchedContacts,
            MailItemData mailItemData, List<CreateAction> mailActions)
        {
            ActDatabase hostDatabase = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;

            OptionsWrapper prefs = new OptionsWrapper(hostDatabase);

            Log.LogDebug("QuickAttachToContacts_Click * Process Unmatched");
            AttachResultDialog dialog = new AttachResultDialog(hostDatabase);
            AttachResultsDialogViewModel viewModel = dialog.ViewModel;
            // The handler captures the dialog, so the view model can close the window without
            // holding a reference to it.
            viewModel.CloseRequested += delegate(object o, EventArgs args)
            {
                dialog.Close();
            };
            foreach (Act.WebAPI.Contracts.Contact contact in contacts)
                viewModel.ExistingContacts.Add(contact);
            foreach (Act.WebAPI.Contracts.Contact contact in unmatchedContacts)
                viewModel.UnmatchedContacts.Add(contact);
            viewModel.MailData = mailItemData;
            viewModel.HistoryRecordingOption = prefs.HistoryType;
            viewModel.IsPrivate = prefs.HistoryAttachIsPrivate;
            viewModel.Subject = mailItemData.Subject;
            viewModel.Actions = mailActions;

            dialog.ShowDialog();
        }

        /// <summary>
        /// Records a received mail against the contacts matching its sender. It runs inside
        /// Task.Run, so an exception becomes a faulted task that the caller's continuation logs.
        /// The received preference is checked again here because it may have changed since the
        /// event handler read it.
        /// </summary>
        private async Task<bool> AddReceivedEmailToHistory(MailItemData mailItemData)
        {
            Log.LogDebug($">>{nameof(AddReceivedEmailToHistory)}");

            ActDatabase database = ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;
            OptionsWrapper prefs = new OptionsWrapper(database);

            IActivityService activityService = database.Activities;

            if (prefs.ReceivedEmailHistoryType == HistoryEmailRecordingOption.None)
            {
                Log.LogDebug($"{nameof(OutlookApplication_NewMailEx)}: AARcvdHistoryType = None");
                return true;
            }

            // When GetSenderEmail failed, the originator is an empty RecipientInfo and this
            // address is null.
            string senderEmailAddress = mailItemData.Originator.EmailAddress;

            List<string> fields = await EmailFields();

            
            List<Act.WebAPI.Contracts.Contact> contact = await database.Contacts.GetContactFromEmail(senderEmailAddress, fields);

            // Only a null result counts as no match; an empty list still goes through the steps
            // below.
            if (contact != null)
            {
                // skip over any emails we already processed
                if (prefs.InitialPrefSetupdate > mailItemData.ReceivedTime)
                {
                    Log.LogDebug($"{nameof(AddReceivedEmailToHistory)} * Received time{mailItemData.ReceivedTime:u}< initialPrefSetupDate" + prefs.InitialPrefSetupdate);
                    return true;
                }

                if (!prefs.AllowUserToUserHistoryAttachments)
                {
                    contact.RemoveAll(c => c.IsUser.GetValueOrDefault());
                }
                
                // The received path passes true as the last flag, where the sent path passes
                // false.
                await activityService.AddHistory(EmailOrigination.Recieved, contact, mailItemData, prefs.ReceivedEmailHistoryType, prefs.AdminAllowEmailAttachments, prefs.ReceivedHistoryIsPrivate, true);
            }
            else
            {
                Log.LogDebug($"{nameof(AddReceivedEmailToHistory)} * No contacts matched");
            }
            
            Log.LogDebug($"<<{nameof(AddReceivedEmailToHistory)}");
            return true;
        }

        #region Common (static) Methods

        /// <summary>
        /// Compares by object reference, because the parameter is typed object, so it finds a
        /// wrapper only when Outlook hands back the same runtime wrapper. Any exception during the
        /// search gives null, which callers treat as not tracked.
        /// </summary>
        internal static OutlookExplorer FindOutlookExplorer(object explorer)
        {
            OutlookExplorer ow;
            try
            {
                ow = m_ExplorerWindows.Find(e => e.Explorer == explorer);
            }
            catch
            {
                ow = null;
            }
            return ow;
        }

        /// <summary>
        /// Same reference search as FindOutlookExplorer, over the inspector wrappers.
        /// </summary>
        internal static OutlookInspector FindOutlookInspector(object inspector)
        {
            OutlookInspector ow;
            try
            {
                ow = m_InspectorWindows.Find(i => i.Inspector == inspector);
            }
            catch
            {
                ow = null;
            }
            return ow;
        }

        /// <summary>
        /// Returns an empty list when the root folder's default item type differs from olItemType.
        /// Otherwise it returns the root's entry ID followed by the IDs of nested mail folders.
        /// </summary>
        private List<string> GetEntryIdsForFolderTree(Outlook.Folder folder, Outlook.OlItemType olItemType)
        {
            List<string> folderIds = new List<string>();
            if (folder.DefaultItemType != olItemType) return folderIds;
            folderIds.Add(folder.EntryID);
            EnumerateFolders(folder.Folders, folderIds);
            return folderIds;
        }

        /// <summary>
        /// Only folders whose default item type is mail are added or descended into, whatever item
        /// type the root was checked against. Example: Inbox with subfolder A (mail) and subfolder
        /// B (calendar) holding C (mail) yields A only; B and C are skipped.
        /// </summary>
        private void EnumerateFolders(Outlook.Folders folders, List<string> folderIds)
        {
            foreach (Outlook.MAPIFolder folder in folders)
            {
                if (folder.DefaultItemType == Outlook.OlItemType.olMailItem)
                {
                    folderIds.Add(folder.EntryID);
                    if (0 < folder.Folders.Count)
                        EnumerateFolders(folder.Folders, folderIds);
                }
            }
        }

        /// <summary>
        /// Entries expire once they have gone a minute without being accessed.
        /// </summary>
        private static readonly CacheItemPolicy EmailEntryIdCacheEvictionPolicy = new CacheItemPolicy
        {
            SlidingExpiration = new TimeSpan(0, 1, 0) // 1 minute
        };
        /// <summary>
        /// Keys are mail entry IDs; values are weak references to the Outlook items.
        /// </summary>
        private static readonly MemoryCache EmailEntryIdCache = new MemoryCache("HandledMailItemEntryIds");

        /// <summary>
        /// Returns false the first time an entry ID is seen and stores it; returns true while the
        /// ID is still held. AddOrGetExisting returns null only when it inserted the entry. The
        /// lock ensures that when two handlers race on one ID, only one sees false. Example:
        /// NewMailEx stores ID X and records the mail; ItemAdd for X five seconds later gets true
        /// and skips it.
        /// </summary>
        private bool MailItemIsCached(Outlook.MailItem mailItem)
        {
            bool cached = false;
            lock (EmailEntryIdCache)
            {
                string entryId = mailItem.EntryID;
                if (EmailEntryIdCache.AddOrGetExisting(entryId,
                        Application.GetObjectReference(mailItem, Outlook.OlReferenceType.olWeak), EmailEntryIdCacheEvictionPolicy) != null)
                {
                    // Reading HTMLBody and Size here touches the COM item only to write the log
                    // line.
                    Log.LogDebug($"MailItemCached * {entryId} {mailItem.Subject} {new string(mailItem.HTMLBody.Take(30).ToArray())} ({mailItem.Size}) already cached");
                    cached = true;
                }
            }

            return cached;
        }

        /// <summary>
        /// Decrements the runtime wrapper's COM reference count once; null is ignored. Setting o to
        /// null clears only this parameter, not the caller's variable.
        /// </summary>
        public static void _ReleaseComObject(object o)
		{
			if (o != null)
			{
				Marshal.ReleaseComObject(o);
				o = null;
			}
		}

        #endregion

        #region Common (static) Properties

        /// <summary>
        /// Instance properties over static fields, so every instance returns the same objects.
        /// </summary>
        public Outlook.Application Application => m_Application;

        public Outlook.NameSpace Session => m_Session;

        public static List<OutlookExplorer> ExplorerWindows => m_ExplorerWindows;

        public static List<OutlookInspector> InspectorWindows => m_InspectorWindows;

        /// <summary>
        /// Use the current identity
        /// </summary>
        public static RecipientInfo GetCurrentOutlookUserEmail()
        {
            return
              OutlookApplication.DeconstructAddressEntry(m_Session.CurrentUser.AddressEntry).First();
        }

        /// <summary>
        /// Plain copy of a COM MailItem, built on the event thread so background recording never
        /// touches the COM object. The constructor also saves the message as a .msg file under the
        /// temp folder. Dispose, or the finalizer if Dispose is never called, deletes that file.
        /// Dispose is implemented explicitly, so it is reached only through an IDisposable
        /// reference or a using statement.
        /// </summary>
        public class MailItemData : IDisposable
        {
            private const string LOG_SOURCE = nameof(MailItemData);
            private const string PR_MESSAGE_FLAGS = "http://schemas.microsoft.com/mapi/proptag/0x0E070003";
            private const string PR_MSGFLAG_UNSENT = "http://schemas.microsoft.com/mapi/proptag/0x10800003";
            private static readonly ILogSupport _log = ServiceContainer.Current.Get<ILogSupport>();
            /// <summary>
            /// Single-type filters passed to DeconstructRecipients to split the recipients by role.
            /// </summary>
            public static HashSet<Outlook.OlMailRecipientType> ORIGINATORTYPE = new HashSet<Outlook.OlMailRecipientType> { Outlook.OlMailRecipientType.olOriginator };
            public static HashSet<Outlook.OlMailRecipientType> TOTYPE = new HashSet<Outlook.OlMailRecipientType> { Outlook.OlMailRecipientType.olTo };
            public static HashSet<Outlook.OlMailRecipientType> CCTYPE = new HashSet<Outlook.OlMailRecipientType> { Outlook.OlMailRecipientType.olCC };
            public static HashSet<Outlook.OlMailRecipientType> BCCTYPE = new HashSet<Outlook.OlMailRecipientType> { Outlook.OlMailRecipientType.olBCC };
            /// <summary>
            /// Filled from To, then CC, then BCC; AddSentEmailToHistory adds to and removes from
            /// this same list.
            /// </summary>
            public List<RecipientInfo> All { get; } = new List<RecipientInfo>();

            /// <summary>
            /// A new GUID gives each instance its own temporary path with a .msg extension; the
            /// file is written in the constructor.
            /// </summary>
            public string MSGFileName { get; } = Path.ChangeExtension(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), @"msg");
            private bool disposedValue = false;
            public MailItemData(Microsoft.Office.Interop.Outlook.MailItem m)
            {
                // The parent is cast directly, so a parent that is not a Folder throws out of the
                // constructor and into the calling handler's catch.
                Outlook.Folder folder = (Outlook.Folder)m.Parent;
                StoreId = folder.StoreID;
                if (m.Sent)
                {
                    m.SaveAs(MSGFileName);
                }
                else
                {
                    // For an unsent item, PR_MESSAGE_FLAGS is lowered by 8 only around SaveAs and
                    // then restored. A failure in this block is only logged, and construction
                    // continues without a .msg file having been written.
                    Outlook.PropertyAccessor pa = m.PropertyAccessor;
                    try
                    {
                        _log.LogDebug("MailItemData set PR_MESSAGE_FLAGS");
                        int flags = pa.GetProperty(PR_MESSAGE_FLAGS);
                        _log.LogDebug($"MailItemData flags = {flags}");
                        pa.SetProperty(PR_MESSAGE_FLAGS, flags - 8);

                        int flagUnsent = pa.GetProperty(PR_MESSAGE_FLAGS);
                        _log.LogDebug($"MailItemData flags after = {flagUnsent}");
                        m.SaveAs(MSGFileName);
                        pa.SetProperty(PR_MESSAGE_FLAGS, flags);
                    }
                    catch (Exception ex)
                    {
                        _log.LogDebug($"MailItemData * failed setting PR_UNSENT {ex.Message}");
                    }
                    finally
                    {
                        OutlookApplication._ReleaseComObject(pa);
                    }
                }
                EntryID = m.EntryID;

                string parentEntryID = ((Outlook.Folder)m.Parent).EntryID;
                _log.LogDebug("parentEntryID ID" + parentEntryID);
                _log.LogDebug("m.parent Name" + ((Outlook.Folder)m.Parent).Name);
                _log.LogDebug($"Root Folder - {this.MailItemRootFolder}");
                _log.LogDebug("m.ReceivedTime" + m.ReceivedTime.ToShortTimeString());
                _log.LogDebug("m.SentOn" + m.SentOn.ToShortTimeString());
                // Stays Unknown unless the parent folder's ID appears in the matching account's
                // sent tree, checked first, or its inbox tree.
                this.MailItemRootFolder = OutlookApplication.MailItemRootFolder.Unknown;

                EmailAccount email = m_emailAccounts.FirstOrDefault(a => a.StoreId == StoreId);

                if (email != null)
                {
                    if (email.SentFolderTreeIds.Contains(parentEntryID))
                    {
                        this.MailItemRootFolder = OutlookApplication.MailItemRootFolder.Sent;
                        // SentOn is set only for mail under the sent tree and otherwise keeps
                        // default(DateTime).
                        SentOn = GetDateValue(m.SentOn);
                    }
                    else if (email.InboxFolderTreeIds.Contains(parentEntryID))
                    {
                        this.MailItemRootFolder = OutlookApplication.MailItemRootFolder.Inbox;
                    }
                }
                ReceivedTime = GetDateValue(m.ReceivedTime);
                _log.LogDebug("m.Subject" + m.Subject);
                Subject = m.Subject;
                _log.LogDebug("m.HTMLBody");
                // Image tags are removed from the stored HTML; see RemoveAllImageNodes.
                HTMLBody = RemoveAllImageNodes(m.HTMLBody);
                _log.LogDebug("m.PlainTextBody" + m.Body);
                PlainTextBody = m.Body;

                _log.LogDebug("Originator:" + OutlookApplication.GetSenderEmail(m));
                Originator = OutlookApplication.GetSenderEmail(m);
                _log.LogDebug("Before desconstruct");
                // Each call walks the Recipients collection again and expands distribution lists
                // into their members; ToList runs the lazy iterator at once, while the COM object
                // is still usable.
                To = OutlookApplication.DeconstructRecipients(m.Recipients, TOTYPE).ToList();
                CC = OutlookApplication.DeconstructRecipients(m.Recipients, CCTYPE).ToList();
                BCC = OutlookApplication.DeconstructRecipients(m.Recipients, BCCTYPE).ToList();
                All.AddRange(To);
                All.AddRange(CC);
                All.AddRange(BCC);
                manualAttach = false;
                _log.LogDebug("<<MailItemData");
            }

            /// <summary>
            /// DateTime.MinValue and any date in year 4501 are replaced by the current local time
            /// taken when this runs; every other value passes through unchanged.
            /// </summary>
            private DateTime GetDateValue(DateTime dateValue)
            {
                if (dateValue == DateTime.MinValue || dateValue.Year == 4501)
                {
                    return DateTime.Now;
                }

                return dateValue;
            }

            /// <summary>
            /// Removes &lt;img ...&gt; tags, and a closing &lt;/img&gt; after optional whitespace,
            /// ignoring case. Example: "&lt;p&gt;Hi&lt;IMG src='a.png'&gt; &lt;/img&gt;&lt;/p&gt;"
            /// becomes "&lt;p&gt;Hi&lt;/p&gt;". The pattern needs whitespace after "img", so a bare
            /// "&lt;img&gt;" stays. A null input makes Regex.Replace throw; that is logged and null
            /// is returned.
            /// </summary>
            public static string RemoveAllImageNodes(string html)
            {
                try
                {
                    string pattern = @"<img\s[^>]*>(?:\s*?</img>)?";
                    html = Regex.Replace(html, pattern, string.Empty, RegexOptions.IgnoreCase);
                }
                catch (Exception ex)
                {
                    _log.LogDebug("MailItemData.RemoveAllImageNotes error: " + ex.Message);
                }

                return html;
            }

            public OutlookApplication.MailItemRootFolder MailItemRootFolder { get; }

            public string EntryID { get; }

            /// <summary>
            /// Unlike the other values, StoreId has a public setter.
            /// </summary>
            public string StoreId { get; set; }

            public DateTime SentOn { get; }

            public DateTime ReceivedTime { get; }

            public string Subject { get; }

            public string HTMLBody { get; }

            public string PlainTextBody { get; }

            public RecipientInfo Originator { get; }

            public List<RecipientInfo> To { get; }

            public List<RecipientInfo> CC { get; }

            public List<RecipientInfo> BCC { get; }
            /// <summary>
            /// this mailItem was manaully attach to activity or history?
            /// </summary>
            public bool manualAttach { get; set; }

            /// <summary>
            /// Deletes the temporary .msg file once; later calls do nothing. Delete errors are
            /// swallowed, and the disposing flag does not change what happens.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    try
                    {
                        File.Delete(MSGFileName);
                    }
                    catch (Exception)
                    {
                    }
                
                    disposedValue = true;
                }
            }

            /// <summary>
            /// Deletes the file when the object is collected without having been disposed.
            /// </summary>
            ~MailItemData()
            {
                Dispose(false);
            }

            #region IDisposable Support

            void IDisposable.Dispose()
            {
                Dispose(true);
                // The file is already gone, so the finalizer is suppressed.
                GC.SuppressFinalize(this);
            }

            #endregion

        }

        /// <summary>
        /// An email address with an optional display name, compared by address ignoring case.
        /// </summary>
        public class RecipientInfo
        {
            public RecipientInfo()
            {
            }

            public RecipientInfo(string emailAddress, string name)
            {
                // The address is stored in lower case; a null emailAddress makes ToLower throw.
                EmailAddress = emailAddress.ToLower();
                DisplayName = name;
            }

            public string EmailAddress { get; set; }

            public string DisplayName { get; set; }

            /// <summary>
            /// Lower-cases both addresses for the comparison. A null or non-RecipientInfo argument
            /// gives false as long as this address is not null.
            /// </summary>
            public override bool Equals(object obj)
            {
                RecipientInfo rhs = obj as RecipientInfo;
                return (this.EmailAddress.ToLower() == rhs?.EmailAddress.ToLower());
            }

            public bool Equals(RecipientInfo rhs)
            {
                return (this.EmailAddress.ToLower() == rhs?.EmailAddress.ToLower());
            }

            public override int GetHashCode()
            {
                // The hash is built from the display name followed by the address.
                return (this.DisplayName + this.EmailAddress).GetHashCode();
            }
        }

        public enum MailItemRootFolder
        {
            /// <summary>
            /// Used when a mail's parent folder is in neither the sent nor the inbox tree of its
            /// account.
            /// </summary>
            Unknown = -1, // 0xFFFFFFFF
            Inbox = 0,
            Sent = 1,
        }

        /// <summary>
        /// An SMTP sender is returned directly from SenderEmailAddress and SenderName. For other
        /// types, the Sender address entry is resolved, or a recipient is built from the sender
        /// address when Sender is null, and the first deconstructed entry is used. Any failure
        /// returns an empty RecipientInfo with null address and name.
        /// </summary>
        public static RecipientInfo GetSenderEmail(Outlook.MailItem m)
        {
            
            try
            {
                Log.LogDebug("m.SenderEmailAddress: " + m.SenderEmailAddress);
                string email = m.SenderEmailAddress;

                Log.LogDebug("m.SenderName: "+m. SenderName);
                string name = m.SenderName;

                Log.LogDebug("m.SenderEmailType: "+m.SenderEmailType);
                if (m.SenderEmailType == "SMTP")
                    return new RecipientInfo(email, name);

                Log.LogDebug("m.Sender: " + m.Sender);

                Outlook.AddressEntry addressEntry = m.Sender;
                
                if (addressEntry == null)
                {
                    Log.LogDebug("addressEntry == null ");
                    addressEntry = m_Session.CreateRecipient(email).AddressEntry;
                }

                return OutlookApplication.DeconstructAddressEntry(addressEntry).First();
            }
            catch (Exception ex)
            {
                Log.LogDebug("GetSenderEmail Fail:" + ex.Message + ex.StackTrace);
                return new RecipientInfo();
            }
        }

        /// <summary>
        /// Lazy iterator: nothing is read until it is enumerated. A null type set takes every
        /// recipient; otherwise only recipients whose Type is in the set are expanded.
        /// </summary>
        public static IEnumerable<RecipientInfo> DeconstructRecipients(Outlook.Recipients recipients
            , HashSet<Microsoft.Office.Interop.Outlook.OlMailRecipientType> recipientTypes = null)
        {
            foreach (Outlook.Recipient r in recipients)
            {
                if (recipientTypes == null || recipientTypes.Contains((Outlook.OlMailRecipientType)r.Type))
                {
                    foreach (RecipientInfo ri in DeconstructAddressEntry(r.AddressEntry))
                    {
                        yield return ri;
                    }
                }
            }
        }
        /// <summary>
        /// Flattens every entry in the collection through DeconstructAddressEntry, so nested lists
        /// expand as well.
        /// </summary>
        public static IEnumerable<RecipientInfo> DeconstructAddressEntries(Outlook.AddressEntries addressEntries)
        {
            foreach (Outlook.AddressEntry addressEntry in addressEntries)
            {
                foreach (RecipientInfo ri in DeconstructAddressEntry(addressEntry))
                {
                    yield return ri;
                }
            }
        }

        /// <summary>
        /// A null entry yields nothing. Distribution lists expand recursively into their members,
        /// Exchange users yield their primary SMTP address, and contact or SMTP entries yield their
        /// Address. Any other entry type yields nothing. Example: a list holding one Exchange user
        /// and one SMTP entry yields two RecipientInfo values.
        /// </summary>
        public static IEnumerable<RecipientInfo> DeconstructAddressEntry(Outlook.AddressEntry addressEntry)
        {
            if (addressEntry != null)
            {
                Log.LogDebug("DeconstructAddressEntry: ");
                // If reading the type fails, the entry is treated as an Exchange user and not as a
                // list.
                Outlook.OlAddressEntryUserType ret = Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry;
                try
                {
                    ret = addressEntry.AddressEntryUserType;
                    Log.LogDebug("AddressEntryUserType: " + ret);
                }
                catch (Exception ex)
                { 
                    Log.LogDebug("DeconstructAddressEntry: error" + ex.Message + ex.StackTrace);
                }
            

                if (ret == Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry
                     || ret == Outlook.OlAddressEntryUserType.olOutlookDistributionListAddressEntry)
                {
                    Outlook.AddressEntries members;
                    if (ret == Outlook.OlAddressEntryUserType.olExchangeDistributionListAddressEntry)
                    {
                        // Members is read before the distribution list wrapper is released, and
                        // the members collection is still used below.
                        Outlook.ExchangeDistributionList dl = addressEntry.GetExchangeDistributionList();
                        members = dl.Members;
                        OutlookApplication._ReleaseComObject(dl);
                        dl = null;
                    }
                    else
                    {
                        members = addressEntry.Members;
                    }
                    foreach (RecipientInfo ri in DeconstructAddressEntries(members))
                    {
                        yield return ri;
                    }
                }
                else if (ret == Outlook.OlAddressEntryUserType.olExchangeUserAddressEntry
                        || ret == Outlook.OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
                {
                    Outlook.ExchangeUser exchUser = addressEntry.GetExchangeUser();
                    yield return new RecipientInfo(exchUser.PrimarySmtpAddress, exchUser.Name);
                    exchUser = null;

                }
                else if (ret == Outlook.OlAddressEntryUserType.olOutlookContactAddressEntry
                        || ret == Outlook.OlAddressEntryUserType.olSmtpAddressEntry)
                {
                    yield return new RecipientInfo(addressEntry.Address, addressEntry.Name);
                }

            }
        }

        #endregion
    }
}
