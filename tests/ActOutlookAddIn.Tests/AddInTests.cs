/*
 * Tests that drive the add-in's classes directly inside the shared session and check the results
 * through the server's REST routes. Each test builds mail in the fixture's Filed folders or an
 * unsent item, passes it through the add-in's address lists, view models, history and activity
 * writers, preferences or watchers, and then reads the server lists back through the CrmServer
 * client. All classes in the "add-in" collection share one AddInSession, so server data builds up
 * from test to test. The tests that change the shared preference dictionary or event subscriptions
 * put them back before they end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Act.WebAPI.Contracts;
using ActOutlookAddIn.Commands;
using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.Services;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json.Linq;
using Xunit;
using Contact = Act.WebAPI.Contracts.Contact;

namespace ActOutlookAddIn.Tests
{
    /// <summary>
    /// What runs of the jobs that end in a WPF window, and the rules the jobs rest on, in the
    /// add-in joined in this process.
    /// </summary>
    [Collection("add-in")]
    public class AddInTests
    {
        /// <summary>
        /// Given by xUnit from the collection fixture, so this session is the same object in every
        /// test of the collection.
        /// </summary>
        private readonly AddInSession _session;
        private readonly AddressEntry _ann = AddInSession.Entry("Ann Lee", "ann@alpha.example");
        /// <summary>
        /// Same name and address as the user the fixture logs on, so RemoveCurrentUser and the
        /// excludeMe flag filter out this entry.
        /// </summary>
        private readonly AddressEntry _me = AddInSession.Entry("Pat Owner", "pat@home.example");

        public AddInTests(AddInSession session)
        {
            _session = session;
        }

        private ActDatabase Database => _session.Database;

        /// <summary>
        /// Single throws when no history or more than one history has this subject, so each test
        /// that uses it needs a subject not used anywhere else in the shared server data.
        /// </summary>
        private JToken NewHistory(string subject) => _session.Server.Get("/api/history").Single(h => (string)h["Regarding"] == subject);

        [Fact]
        public void Attach_to_contacts_picks_the_selected_mail_addresses_then_records_history_on_the_picked_contacts()
        {
            // The mail has a sender, one To address (the logged-on user) and one CC address, so
            // the list below expects three addresses.
            var mail = _session.Mail(_session.InboxFiled, _ann, "pat@home.example", "bob@alpha.example", "Attach job");
            var selection = new Selection(new object[] { mail });
            Assert.True(selection.EnsureMailItems());

            var emails = new ContactEmailList();
            emails.AddFromSelection(selection);
            var viewModel = new ActAddressBookViewModel(emails);

            // The list keeps the sender first, then the To addresses, then the CC addresses, and
            // it keeps the current user.
            Assert.Equal(new[] { "ann@alpha.example", "pat@home.example", "bob@alpha.example" }, emails);
            // Every one of the three addresses resolves to a contact in the server data; the ids
            // are sorted because the view model's order is not checked.
            Assert.Equal(new[] { "c1", "c2", "c3" }, viewModel.Selected.Select(c => c.Id).OrderBy(i => i));

            // Leaving out c1 shows that the history goes only to the contacts passed in, not to
            // every contact on the mail.
            var picked = viewModel.Selected.Where(c => c.Id != "c1").Select(c => new EmbeddedContact { Id = c.Id, DisplayName = c.FullName });
            // AddContactHistory returns the new history's id, so a non-empty string means the
            // server accepted it.
            foreach (var email in new EmailSelectionEnumerator(selection))
                Assert.False(string.IsNullOrEmpty(Database.Activities.AddContactHistory(EmailOrigination.Recieved, picked, email,
                    HistoryEmailRecordingOption.DateTimeSubject, false, false, false).Result));
            // Ids sorts the contact ids, so this comparison does not depend on the order of the
            // contacts in the history.
            Assert.Equal(new[] { "c2", "c3" }, CrmServer.Ids(NewHistory("Attach job")));
        }

        [Fact]
        public void Create_contact_fills_the_window_from_the_sender_and_adds_the_contact()
        {
            var sender = new OutlookApplication.MailItemData(_session.Mail(_session.InboxFiled, AddInSession.Entry("Gus Hill", "Gus@New.example"), "pat@home.example"));
            // The sender's address was delivered in mixed case and comes back lower-cased.
            Assert.Equal("gus@new.example", sender.Originator.EmailAddress);

            string id = Database.Contacts.AddContact(new Contact { FullName = sender.Originator.DisplayName, EmailAddress = sender.Originator.EmailAddress }).Result;

            Assert.Equal("Gus Hill", (string)_session.Server.Get("/api/contacts").Single(c => (string)c["id"] == id)["FullName"]);
        }

        [Fact]
        public void Create_activity_invites_the_contacts_of_the_mail_but_me_and_adds_the_activity()
        {
            var mail = new OutlookApplication.MailItemData(_session.Mail(_session.SentFiled, _me, "ann@alpha.example;pat@home.example", "bob@alpha.example"));
            var emails = new ContactEmailList();
            emails.AddFromRoot(mail);
            // Drops the logged-on user's address, which this sent mail carries as sender and as a
            // To recipient, so only the two other addresses are looked up.
            emails.RemoveCurrentUser();
            // GetContactsFromEmail needs the names of the email fields to search, so those are
            // fetched first.
            var invitees = Database.Contacts.GetContactsFromEmail(emails, Database.Contacts.EmailFields().Result).Result;
            Assert.Equal(new[] { "c2", "c3" }, invitees.Select(c => c.Id).OrderBy(i => i));

            string id = Database.Activities.AddActivityOccurrence(new ActivityOccurrence
            {
                Subject = "Call back",
                Contacts = invitees.Select(c => new EmbeddedActivityContact { Id = c.Id, DisplayName = c.FullName }).ToList()
            }).Result;

            Assert.Equal("Call back", (string)_session.Server.Get("/api/activities").Single(a => (string)a["id"] == id)["Subject"]);
        }

        [Fact]
        public void Change_preferences_saves_the_changes_and_sums_them_up()
        {
            var preferences = Database.Preferences;
            // The summary groups keys by what happened to them: a name already in the dictionary
            // goes under EDITED, and a new name is added and goes under ADDED.
            var summary = preferences.SetPreferences(new SystemPreferenceList
            {
                new SystemPreference("U1_EMAIL/ACTEMAIL/HISTORYPRIVATE", "true"),
                new SystemPreference("U1_EMAIL/ACTEMAIL/NEWKEY", "x")
            }).Result;
            // The server has no preference with this Id, so saving it cannot succeed, and the next
            // call reports the key under FAILED.
            preferences.Preferences["BROKEN"] = new Preference { Id = "missing", Name = "BROKEN", Value = "1" };
            var failed = preferences.SetPreferences(new SystemPreferenceList { new SystemPreference("BROKEN", "2") }).Result;
            // The first call set this key to true; this call sets it to false again for the tests
            // that run later.
            preferences.SetPreferences(new SystemPreferenceList { new SystemPreference("U1_EMAIL/ACTEMAIL/HISTORYPRIVATE", "false") }).Wait();
            // The entry exists only in the local dictionary, so it is removed to keep later reads
            // from seeing it.
            preferences.Preferences.Remove("BROKEN");

            Assert.Equal(new[] { "U1_EMAIL/ACTEMAIL/HISTORYPRIVATE" }, summary["EDITED"].Select(p => p.Key));
            Assert.Equal(new[] { "U1_EMAIL/ACTEMAIL/NEWKEY" }, summary["ADDED"].Select(p => p.Key));
            Assert.Equal(new[] { "BROKEN" }, failed["FAILED"].Select(p => p.Key));
            // The server's JSON may spell the key Name or name, so both spellings are tried.
            Assert.Contains(_session.Server.Get("/api/preferences"), p => (string)(p["Name"] ?? p["name"]) == "U1_EMAIL/ACTEMAIL/NEWKEY");
            Assert.True(new ChangePrefsCommand().CanExecute(null));
        }

        [Fact]
        public void Address_book_edits_the_recipients_of_the_open_reply()
        {
            var reply = new MailItem(_session.Application, _me) { To = "ann@alpha.example", CC = "bob@alpha.example", BCC = "cid@beta.example" };
            // The cast to object picks the constructor for an open mail, which puts the view model
            // in compose mode and loads To, CC and BCC.
            var viewModel = new ActAddressBookViewModel((object)reply);
            Assert.True(viewModel.IsEmailCompose);
            Assert.Equal("ann@alpha.example", viewModel.ToAddresses);
            Assert.Equal("bob@alpha.example", viewModel.CcAddresses);
            Assert.Equal("cid@beta.example", viewModel.BccAddresses);

            // The callback supplies the contacts that the window would report as picked;
            // AddSelectedToItems appends them to To with "; " between addresses, and OK writes the
            // fields back into the mail.
            viewModel.GetSelectedItemsCallback = () => new List<Contact> { new Contact { EmailAddress = "lee@home.example" } };
            viewModel.AddSelectedToItems.Execute(null);
            viewModel.ClearBccCommand.Execute(null);
            viewModel.OKCommand.Execute(null);

            Assert.Equal("ann@alpha.example; lee@home.example", reply.To);
            Assert.Equal(string.Empty, reply.BCC);

            // A new search after one that found no page starts on page 1.
            viewModel.PageCount = 3;
            viewModel.CurrentPage = 2;
            viewModel.PageCount = 0;
            // With PageCount at zero, the assert checks that the setter keeps page 1 and does not
            // clamp it to zero pages.
            viewModel.CurrentPage = 1;
            Assert.Equal(1, viewModel.CurrentPage);
        }

        [Fact]
        public void Options_wrapper_reads_the_current_users_preferences()
        {
            // This is the live dictionary the wrapper reads, so a copy is taken and restored in
            // finally.
            var stored = Database.Preferences.Preferences;
            var saved = new Dictionary<string, Preference>(stored);
            try
            {
                // "3" reads as EmailAsAttachment, text that names no option reads as None, "TRUE"
                // reads as true, and "1" reads as false.
                stored["U1_EMAIL/ACTEMAIL/HISTORYOPTION"] = new Preference { Value = "3" };
                stored["U1_EMAIL/ACTEMAIL/HISTORYINCOMINGOPTION"] = new Preference { Value = "no such option" };
                stored["U1_EMAIL/ACTEMAIL/HISTORYPRIVATE"] = new Preference { Value = "TRUE" };
                stored["U1_EMAIL/ACTEMAIL/HISTORYRECEIVEPRIVATE"] = new Preference { Value = "1" };
                // Without these two keys the wrapper falls back to From and AutoCreate.
                stored.Remove("U1_EMAIL/ACTEMAIL/HISTORYATTACHCONTACTTYPE");
                stored.Remove("U1_EMAIL/ACTEMAIL/INVITATIONCREATEACTIVITY");
                var options = new OptionsWrapper(Database);

                Assert.Equal(HistoryEmailRecordingOption.EmailAsAttachment, options.SentHistoryType);
                Assert.Equal(HistoryEmailRecordingOption.None, options.ReceivedEmailHistoryType);
                Assert.True(options.SentHistoryIsPrivate);
                Assert.False(options.ReceivedHistoryIsPrivate);
                Assert.Equal(HistoryContactsOption.From, options.ContactsToBeAttachedType);
                Assert.Equal(AppointmentEditCreateOption.AutoCreate, options.AppointmentEditCreateOptions);
                Assert.True(options.AllowUserToUserHistoryAttachments);
            }
            finally
            {
                // Clearing before copying back also removes any keys the test added.
                stored.Clear();
                foreach (var pair in saved) stored[pair.Key] = pair.Value;
            }
        }

        [Fact]
        public void Recipient_list_takes_the_recipients_that_the_option_names()
        {
            // The sender is one address; To holds the logged-on user and one other address; CC
            // holds a third address.
            var mail = new OutlookApplication.MailItemData(_session.Mail(_session.InboxFiled, _ann, "pat@home.example;bob@alpha.example", "cid@beta.example"));
            string[] Addresses(HistoryContactsOption option, bool excludeMe) => new RecipientInfoList(mail, option, excludeMe).Select(r => r.EmailAddress).ToArray();

            // From gives only the sender; with excludeMe, To loses the logged-on user; All lists
            // To, then CC, then From; Invalid gives nothing.
            Assert.Equal(new[] { "ann@alpha.example" }, Addresses(HistoryContactsOption.From, true));
            Assert.Equal(new[] { "pat@home.example", "bob@alpha.example" }, Addresses(HistoryContactsOption.To, false));
            Assert.Equal(new[] { "bob@alpha.example" }, Addresses(HistoryContactsOption.To, true));
            Assert.Equal(new[] { "cid@beta.example" }, Addresses(HistoryContactsOption.CarbonCopy, true));
            Assert.Equal(new[] { "bob@alpha.example", "cid@beta.example", "ann@alpha.example" }, Addresses(HistoryContactsOption.All, true));
            Assert.Empty(Addresses(HistoryContactsOption.Invalid, false));
        }

        [Fact]
        public void Contact_match_lists_sort_recipients_and_create_the_missing_ones_when_asked()
        {
            var recipients = new RecipientInfoList
            {
                new OutlookApplication.RecipientInfo("Cid@Mail.example", "Cid Moe"),
                new OutlookApplication.RecipientInfo("new.one@nowhere.example", "New One")
            };

            // With create set to false, the mixed-case address still matches contact c4, and the
            // other address is left in UnMatched.
            var found = new ContactMatchLists(recipients, false);
            Assert.Equal(new[] { "c4" }, found.Matched.Select(c => c.Id));
            Assert.Equal(new[] { "new.one@nowhere.example" }, found.UnMatched.Select(c => c.EmailAddress));

            // With create set to true, a contact is made for each unmatched recipient and added
            // after the existing matches, so index 1 is the new contact.
            var created = new ContactMatchLists(recipients, true);
            Assert.Empty(created.UnMatched);
            Assert.Equal(2, created.Matched.Count);
            Assert.Contains(_session.Server.Get("/api/contacts"), c => (string)c["id"] == created.Matched[1].Id && (string)c["FullName"] == "New One");
        }

        [Fact]
        public void Create_action_list_sums_up_created_then_not_created_then_unmatched_mail()
        {
            // The entries are added out of order to show that the message is grouped by status,
            // not by the order they were added.
            var actions = new CreateActionList();
            actions.Add(CreateStatus.NoMatches, "third", null);
            actions.Add(CreateStatus.Create, "first", new List<Contact>());
            actions.Add(CreateStatus.NotCreated, "second", null);

            string message = actions.GetNotificationMessage(Services.ServiceContainer.Logger);

            string nl = Environment.NewLine;
            // Each group is a heading, a blank line and then its entries indented by a tab, in the
            // order Create, NotCreated, NoMatches; an empty list yields an empty string.
            Assert.Equal($"History Created{nl}{nl}\tfirst{nl}No History Created{nl}{nl}\tsecond{nl}No Contacts Matched{nl}{nl}\tthird{nl}", message);
            Assert.Equal(string.Empty, new CreateActionList().GetNotificationMessage(Services.ServiceContainer.Logger));
        }

        [Fact]
        public void History_type_and_date_follow_the_mails_folder_and_the_option()
        {
            var contacts = new[] { new EmbeddedContact { Id = "c2", DisplayName = "Ann Lee" } };
            var activities = Database.Activities;
            // Every call uses the same contact unless another list is given, and the last flag
            // marks the history as automatic.
            string Add(OutlookApplication.MailItemData mail, EmailOrigination origin, HistoryEmailRecordingOption option, bool auto, IEnumerable<EmbeddedContact> to = null)
                => activities.AddContactHistory(origin, to ?? contacts, mail, option, true, false, auto).Result;
            JToken History(string id) => _session.Server.Get("/api/history").Single(h => (string)h["id"] == id);

            var received = new OutlookApplication.MailItemData(_session.Mail(_session.InboxFiled, _ann, "pat@home.example"));
            var sent = new OutlookApplication.MailItemData(_session.Mail(_session.SentFiled, _me, "ann@alpha.example"));

            // Changing only the automatic flag changes the HistoryTypeID between the two values
            // asserted here.
            var auto = History(Add(received, EmailOrigination.Recieved, HistoryEmailRecordingOption.DateTimeSubject, true));
            Assert.Equal(104, (int)auto["HistoryTypeID"]);
            // The server returns StartTime with an offset, so it is turned into local time before
            // it is compared with ReceivedTime; sent mail uses SentOn instead.
            Assert.Equal(received.ReceivedTime, ((DateTimeOffset)auto["StartTime"]).LocalDateTime);
            Assert.Equal(102, (int)History(Add(received, EmailOrigination.Recieved, HistoryEmailRecordingOption.DateTimeSubject, false))["HistoryTypeID"]);

            var outgoing = History(Add(sent, EmailOrigination.Sent, HistoryEmailRecordingOption.DateTimeSubjectMessage, false));
            Assert.Equal(16, (int)outgoing["HistoryTypeID"]);
            Assert.Equal(sent.SentOn, ((DateTimeOffset)outgoing["StartTime"]).LocalDateTime);
            // DateTimeSubjectMessage stores the HTML body as the details.
            Assert.Equal("<p>Body</p>", (string)outgoing["Details"]);

            string attached = Add(sent, EmailOrigination.Sent, HistoryEmailRecordingOption.EmailAsAttachment, false);
            // EmailAsAttachment leaves Details null and sends the mail as an attachment, which
            // shows up in the server log as a 201 reply.
            Assert.Equal(JTokenType.Null, History(attached)["Details"].Type);
            Assert.Contains(_session.Server.Log.Split('\n'), l => l.StartsWith($"POST /api/history/{attached}/attachment -> 201"));

            // With the None option or an empty contact list no history is written, and the result
            // is an empty string.
            Assert.Equal(string.Empty, Add(sent, EmailOrigination.Sent, HistoryEmailRecordingOption.None, false));
            Assert.Equal(string.Empty, Add(sent, EmailOrigination.Sent, HistoryEmailRecordingOption.DateTimeSubject, false, new EmbeddedContact[0]));
        }

        [Fact]
        public void Appointment_watcher_keeps_its_items_in_its_file_and_scans_for_deleted_appointments()
        {
            // A unique file name keeps this test's watch list apart from any other run.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            var calendar = (Folder)_session.Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
            var kept = new AppointmentItem(_session.Application, _ann) { Subject = "Kept" };
            calendar.Deliver(kept);
            // The activities are created through the server directly, so only the watcher's scan
            // can remove them.
            string keptActivity = (string)_session.Server.Send(HttpMethod.Post, "/api/activities", new JObject { ["Subject"] = "Kept" })["id"];
            string goneActivity = (string)_session.Server.Send(HttpMethod.Post, "/api/activities", new JObject { ["Subject"] = "Gone" })["id"];

            var watcher = new AppointmentWatcher(file);
            watcher.AddWatchItem(kept.EntryID, keptActivity);
            watcher.AddWatchItem("ITEM-deleted", goneActivity);
            // A second entry with the same key is ignored: the activity deleted later is the first
            // one mapped to this key.
            watcher.AddWatchItem("ITEM-deleted", "ignored");
            // A new watcher on the same file has to load the entries that the first watcher saved;
            // the scan finds no appointment for the missing entry id, deletes its activity and
            // removes it from the file.
            new AppointmentWatcher(file).ScanForDeletes(_session.Application);

            var ids = _session.Server.Get("/api/activities").Select(a => (string)a["id"]).ToList();
            Assert.Contains(keptActivity, ids);
            Assert.DoesNotContain(goneActivity, ids);
            string saved = File.ReadAllText(file);
            Assert.Contains(kept.EntryID, saved);
            Assert.DoesNotContain("ITEM-deleted", saved);
            Assert.DoesNotContain("ignored", saved);
        }

        [Fact]
        public void Activating_an_unknown_database_falls_back_to_the_primary_one()
        {
            int changes = 0;
            EventHandler<EventArgs> count = (s, e) => changes++;
            _session.Databases.ActiveDatabaseChanged += count;
            try
            {
                // An unknown name still returns true and activates the primary database, and the
                // change event fires exactly once.
                Assert.True(_session.Databases.ActivateDatabase("No such database").Result);
                Assert.Same(Database, _session.Databases.ActiveDatabase);
                Assert.True(Database.Connected);
                Assert.Equal(1, changes);
            }
            finally
            {
                // Databases is shared by the whole collection, so the handler is removed even when
                // an assert fails.
                _session.Databases.ActiveDatabaseChanged -= count;
            }
        }
    }
}
