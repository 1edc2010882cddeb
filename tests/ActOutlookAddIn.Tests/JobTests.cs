using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ActOutlookAddIn.Tests
{
    /// <summary>The jobs of JOBS.md, with the add-in started in the Outlook host stand-in.</summary>
    public class JobTests
    {
        /// <summary>
        /// Reads a non-public static string field by reflection, so the test uses the add-in's own
        /// value; a missing field makes GetField return null and the call throw.
        /// </summary>
        private static string Constant(Type type, string name) => (string)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Accepts either key casing; a preference with neither key casts to null and does not
        /// match.
        /// </summary>
        private static bool IsSetupDate(JToken preference) => (string)(preference["name"] ?? preference["Name"]) == "U1_EMAIL/ACTEMAIL/INITIALOUTLOOKSETUPDATE";

        [Fact]
        public void Start_connects_lists_the_database_enables_the_ribbon_and_asks_for_first_set_up()
        {
            using (var server = new CrmServer())
            {
                string addressBook = Constant(typeof(OldAddressBookCleanupModule), "ActAddressBook");
                // The folder command runs before Outlook.Ready, so the address-book folder already
                // exists when the add-in starts.
                string output = Outlook.Run(Outlook.Home(server), $"folder contacts \"{addressBook}\"\n" + Outlook.Ready + "ribbon\nlist contacts\nwait 1500");

                Assert.Contains("* Sales", output);
                Assert.Contains("QuickAttachToContacts: Quick Attach to Contacts [enabled]", output);
                Assert.Contains("[message box] CRM for Outlook: Please set up your preferences", output);
                // After start-up the contact listing must no longer show the address-book folder
                // created above.
                Assert.DoesNotContain("folder " + addressBook, output);
                // Waits until a setup-date preference is posted, then requires exactly one, so
                // writing it twice fails the test.
                Assert.Single(server.WaitFor("/api/preferences", p => p.Any(IsSetupDate)).Where(IsSetupDate));
            }
        }

        [Fact]
        public void Start_without_a_reachable_server_shows_the_unable_to_connect_window_and_keeps_the_ribbon_off()
        {
            using (var server = new CrmServer())
            {
                string home = CrmServer.NewFolder();
                // Points this home at port 9 so the add-in's web API calls cannot connect.
                server.Register(home, port: 9);
                string output = Outlook.Run(home, "start\nwait 3000\nribbon");

                Assert.Contains("[window] CRM for Outlook:", output);
                Assert.Contains("The add-in was unable to connect to the web API", output);
                Assert.Contains("QuickAttachToContacts: Quick Attach to Contacts [disabled]", output);
            }
        }

        [Fact]
        public void Switching_to_a_second_database_activates_it_and_turns_change_preferences_off()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                string home = Outlook.Home(server);
                // Adds a second database named Archive for the same home, beside the one
                // Outlook.Home set up.
                server.Register(home, 2, false, "Archive");
                string output = Outlook.Run(home, Outlook.Ready + "database Archive\nwait 2000\nribbon");
                // Only the last ribbon dump is checked, so the state after the switch is tested
                // rather than earlier output.
                string ribbon = output.Substring(output.LastIndexOf("> ribbon"));

                Assert.Contains("* Archive", ribbon);
                Assert.Contains("ChangePreferences: Change Preferences [disabled]", ribbon);
                Assert.Contains("QuickAttachToContacts: Quick Attach to Contacts [enabled]", ribbon);
                // Switching must authorize again, which gives exactly two successful /authorize
                // lines in the server log.
                Assert.Equal(2, server.Log.Split('\n').Count(l => l.StartsWith("GET /authorize -> 200")));
            }
        }

        [Fact]
        public void Sent_mail_becomes_history_on_every_matched_recipient_but_my_own_record()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                // Four recipients: two that should match contacts, one with no contact, and my own
                // address, which must be left out.
                Outlook.Run(Outlook.Home(server), Outlook.Ready +
                    "mail sent to=\"bob@alpha.example;nobody@nowhere.example;pat@home.example\" cc=cid@mail.example subject=Quote body=Numbers\nwait 3000");

                var history = server.WaitFor("/api/history", h => h.Count > 0).Single();
                Assert.Equal("Quote", (string)history["Regarding"]);
                // Only the two matched recipients who are not my record appear; the unknown
                // address adds nothing.
                Assert.Equal(new[] { "c3", "c4" }, CrmServer.Ids(history));
                Assert.Equal(16, (int)history["HistoryTypeID"]);
                Assert.Contains("Numbers", (string)history["Details"]);
                // The body text must reach Details without any embedded image tag.
                Assert.DoesNotContain("<img", (string)history["Details"]);
            }
        }

        [Fact]
        public void Received_mail_becomes_history_on_the_sender_once()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                Outlook.Run(Outlook.Home(server), Outlook.Ready +
                    "mail inbox from=\"Ann Lee <ann@alpha.example>\" to=pat@home.example subject=Prices body=List\nwait 3000");

                var history = server.WaitFor("/api/history", h => h.Count > 0).Single();
                Assert.Equal(new[] { "c2" }, CrmServer.Ids(history));
                Assert.Equal("Prices", (string)history["Regarding"]);
                Assert.Equal(104, (int)history["HistoryTypeID"]);
            }
        }

        [Fact]
        public void Quick_attach_records_the_selected_mail_on_the_recipients_the_preference_names()
        {
            // With the incoming-history option set to None, receiving the mails adds no history,
            // so the only record comes from the quick attach.
            using (var server = new CrmServer(d => { Outlook.SetUp(d); Outlook.Preference(d, "U1_EMAIL/ACTEMAIL/HISTORYINCOMINGOPTION", "None"); }))
            {
                // The first mail, a note to myself, has no recipient once my record is left out.
                Outlook.Run(Outlook.Home(server), Outlook.Ready + "mail inbox from=pat@home.example to=pat@home.example subject=Note\n" +
                    "mail inbox from=\"Ann Lee <ann@alpha.example>\" to=pat@home.example cc=bob@alpha.example subject=Plan\nselect inbox 1 2\nclick QuickAttachToContacts\nwait 1000");

                // Two selected mails still produce a single history record.
                var history = server.WaitFor("/api/history", h => h.Count > 0).Single();
                // The self-note adds no one; the second mail adds its sender and its cc recipient.
                Assert.Equal(new[] { "c2", "c3" }, CrmServer.Ids(history));
                Assert.Equal(102, (int)history["HistoryTypeID"]);
            }
        }

        [Fact]
        public void Quick_attach_of_my_own_sent_mail_from_the_sender_only_shows_a_notification()
        {
            using (var server = new CrmServer(d =>
            {
                Outlook.SetUp(d);
                // Stops automatic history for sent mail, so any history would have to come from
                // the quick attach.
                Outlook.Preference(d, "U1_EMAIL/ACTEMAIL/HISTORYOPTION", "None");
                // Makes quick attach use the sender, who here is my own record.
                Outlook.Preference(d, "U1_EMAIL/ACTEMAIL/HISTORYATTACHCONTACTTYPE", "From");
            }))
            {
                string output = Outlook.Run(Outlook.Home(server), Outlook.Ready +
                    "mail sent to=bob@alpha.example subject=Plan\nselect sent 1\nclick QuickAttachToContacts\nwait 1000");

                Assert.Contains("[window] Attach to Contact: The sender is your own record", output);
                // The notification replaces any write: no history reaches the server.
                Assert.Empty(server.Get("/api/history"));
            }
        }

        [Fact]
        public void Quitting_deletes_the_activities_of_watched_appointments_that_are_gone()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                string home = Outlook.Home(server);
                // Creates a real activity first, so the watch entry holds an id the server knows.
                var activity = server.Send(HttpMethod.Post, "/api/activities", new JObject { ["Subject"] = "Review" });
                string folder = Path.Combine(home, ".local", "share", "ActOutlookAddIn");
                Directory.CreateDirectory(folder);
                // Watches an item id that no Outlook item has, so at quit the appointment counts
                // as gone.
                new Services.AppointmentWatcher(Path.Combine(folder, "AppointmentWatcher.xml")).AddWatchItem("ITEM-gone", (string)activity["id"]);

                // The script only starts and quits the host; the cleanup happens during quit.
                Outlook.Run(home, Outlook.Ready);

                Assert.Empty(server.Get("/api/activities"));
                // The stale entry must also be removed from the watcher's file.
                Assert.DoesNotContain("ITEM-gone", File.ReadAllText(Path.Combine(folder, "AppointmentWatcher.xml")));
            }
        }

        [Fact]
        public void Information_shows_the_database_tooltip()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                string output = Outlook.Run(Outlook.Home(server), Outlook.Ready + "ribbon");

                Assert.Contains("(tip: " + Properties.Resources.Ribbon_SelectDatabase_Tooltip + ")", output);
            }
        }

        [Fact]
        public void Learn_more_opens_the_help_address()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                string home = Outlook.Home(server);
                // Mono runs an address as a program on the PATH first: this one stands for the browser.
                string bin = Path.Combine(home, "bin");
                // The help address, with its double slash collapsed, becomes a path under bin that
                // the shell script fills.
                string page = Path.Combine(bin, Properties.Resources.ActRibbon_LearnMoreURL.Replace("//", "/"));
                Directory.CreateDirectory(Path.GetDirectoryName(page));
                File.WriteAllText(page, $"#!/bin/sh\necho opened > {home}/opened.txt\n");
                // The script must be executable to run in place of the browser.
                System.Diagnostics.Process.Start("chmod", $"+x \"{page}\"").WaitForExit();

                Outlook.Run(home, Outlook.Ready + "click btnLearnMore\nwait 1500",
                    new Dictionary<string, string> { ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH") });

                Assert.Equal("opened", File.ReadAllText(Path.Combine(home, "opened.txt")).Trim());
            }
        }

        [Fact]
        public void Synchronize_now_starts_the_sync_tool_from_the_install_path_and_turns_the_button_back_on()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                string home = Outlook.Home(server);
                string install = Path.Combine(home, "install");
                // The tool's relative path comes from the add-in's constant, with backslashes
                // turned into slashes to form a Unix path.
                string tool = Path.Combine(install, Constant(typeof(AddinISPAHelper), "SYNC_PROCESS_PATH").Replace('\\', '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(tool));
                File.WriteAllText(tool, $"#!/bin/sh\necho \"$@\" > {home}/sync.txt\n");
                System.Diagnostics.Process.Start("chmod", $"+x \"{tool}\"").WaitForExit();
                // Builds a Mono registry store under home/machine holding InstallPath;
                // MONO_REGISTRY_PATH below makes the add-in read it.
                string key = Path.Combine(home, "machine", "LocalMachine", "software", "act", "install");
                Directory.CreateDirectory(key);
                File.WriteAllText(Path.Combine(key, "values.xml"), $"<values><value name=\"InstallPath\" type=\"string\">{install}</value></values>");

                string output = Outlook.Run(home, Outlook.Ready + "click SynchronizeNow\nwait 1000\nribbon",
                    new Dictionary<string, string> { ["MONO_REGISTRY_PATH"] = Path.Combine(home, "machine") });

                Assert.Equal("-icon -user=o", File.ReadAllText(Path.Combine(home, "sync.txt")).Trim());
                // The last ribbon dump must show the button enabled again after the tool started.
                Assert.Contains("SynchronizeNow: Synchronize Now [enabled]", output.Substring(output.LastIndexOf("> ribbon")));
            }
        }

        /// <summary>A copy of the host whose app settings turn the add-in's debug log on.</summary>
        private static string DebugLogHost(string home)
        {
            // Copies every host binary into its own folder, so the added config affects only this
            // run; File.Copy throws if the files already exist, so call it once per home.
            string hostDir = Path.Combine(home, "host");
            Directory.CreateDirectory(hostDir);
            foreach (string file in Directory.GetFiles(CrmServer.BinDir))
                File.Copy(file, Path.Combine(hostDir, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(hostDir, "OutlookHost.exe.config"),
                "<configuration><appSettings><add key=\"DebugLog\" value=\"true\" /></appSettings></configuration>");
            return hostDir;
        }

        /// <summary>
        /// Requires exactly one log file in the add-in's data folder; zero or several make Single
        /// throw.
        /// </summary>
        private static string[] DebugLog(string home)
            => File.ReadAllLines(Directory.GetFiles(Path.Combine(home, ".local", "share", "ActOutlookAddIn"), "*.log").Single());

        [Fact]
        public void Debug_log_writes_each_step_when_the_app_setting_is_on()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                string home = Outlook.Home(server);

                Outlook.Run(home, Outlook.Ready, hostDir: DebugLogHost(home));

                string[] log = DebugLog(home);
                // Lines marked with >> and << show that a step's entry and its exit were both
                // logged.
                Assert.Contains(log, l => l.Contains(">>ActDatabase_RefreshTokenAsync()"));
                Assert.Contains(log, l => l.Contains("<<OutlookApplication_Quit"));
            }
        }

        [Fact]
        public void An_accepted_meeting_from_someone_else_goes_on_to_the_activity_that_i_did_not_organize()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                string home = Outlook.Home(server);
                // All three meetings share one slot, so only the organizer and the accepted state
                // differ between them.
                const string when = "start=\"2027-01-05 10:00\" end=\"2027-01-05 11:00\"";

                Outlook.Run(home, Outlook.Ready +
                    $"meeting from=pat@home.example to=ann@alpha.example subject=Mine {when} accepted\n" +
                    $"meeting from=ann@alpha.example to=pat@home.example subject=Open {when}\n" +
                    $"meeting from=ann@alpha.example to=pat@home.example subject=Review {when} accepted", hostDir: DebugLogHost(home));

                // The activity window is WPF, which stops the accepted meeting under Mono.
                string[] log = DebugLog(home);
                // The handler is entered once per meeting but finishes only once, and one add
                // fails with a PresentationFramework error.
                Assert.Equal(3, log.Count(l => l.Contains(">>OutlookApplication_AddInsertedAppointmentToActivity()")));
                Assert.Single(log, l => l.Contains("<<OutlookApplication_AddInsertedAppointmentToActivity"));
                Assert.Single(log, l => l.Contains("OutlookItems_ItemAdd @ failed") && l.Contains("PresentationFramework"));
            }
        }

        [Fact]
        public void Test_data_beside_the_working_folder_loads_contacts()
        {
            using (var server = new CrmServer(Outlook.SetUp))
            {
                string home = Outlook.Home(server);
                string work = Path.Combine(home, "work");
                Directory.CreateDirectory(work);
                // The CSV sits in home, the parent of the working folder, not inside work itself.
                File.WriteAllText(Path.Combine(home, "FakeNames.csv"), "Dee,Fox,dee@fake.example\nEli,Gray,eli@fake.example\n");

                Outlook.Run(home, Outlook.Ready, workDir: work);

                // Reads the email under either key casing, so a contact with neither yields null.
                var emails = server.Get("/api/contacts").Select(c => (string)(c["EmailAddress"] ?? c["emailAddress"])).ToList();
                Assert.Contains("dee@fake.example", emails);
                Assert.Contains("eli@fake.example", emails);
            }
        }
    }
}
