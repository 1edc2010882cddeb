// Stand-in for Outlook and the VSTO runtime as the add-in's host: it builds a session for one
// account in memory, starts the add-in as VSTO does on a UI thread with a Windows Forms message
// loop, then plays a scenario (a file, or standard input), one command a line, standing for what
// a person does in Outlook. It prints each command, what the add-in shows, and each exception
// that a handler throws, which it catches as Outlook does. See README.md for the commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Ribbon;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;

namespace OutlookHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            NativeStandIn.Load();
            var host = new Host(Environment.GetEnvironmentVariable("HOST_USER_NAME") ?? "Pat Owner",
                Environment.GetEnvironmentVariable("HOST_USER_ADDRESS") ?? "pat@home.example");
            TextReader scenario = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            host.Open();
            string line;
            while ((line = scenario.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                // Reading stops at end of input or after quit. Stop runs in both cases, and Main
                // returns 0 whatever the handlers threw, since OnUi prints their exceptions and
                // swallows them.
                if (!host.Run(line)) break;
            }
            host.Stop();
            return 0;
        }
    }

    /// <summary>The ribbon's callbacks into Office, which redraw nothing here.</summary>
    public class RibbonUI : Microsoft.Office.Core.IRibbonUI
    {
        public void Invalidate() { }
        public void InvalidateControl(string ControlID) { }
    }

    public class Host
    {
        private readonly string _userName;
        private readonly string _userAddress;
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();
        private readonly HashSet<Form> _seen = new HashSet<Form>();
        private Thread _uiThread;
        private Control _pump;
        private SynchronizationContext _uiContext;
        private Application _application;
        private Explorer _explorer;
        private ActOutlookAddIn.ThisAddIn _addIn;
        private RibbonBase _ribbon;

        public Host(string userName, string userAddress)
        {
            _userName = userName;
            _userAddress = userAddress;
        }

        /// <summary>Outlook opens its session; the add-in is loaded by the start command.</summary>
        public void Open()
        {
            _uiThread = new Thread(UiThread) { Name = "Outlook UI" };
            _uiThread.SetApartmentState(ApartmentState.STA);
            _uiThread.Start();
            // Open blocks until UiThread has created the pump control and its context, because
            // every OnUi call is marshalled through _pump.
            _ready.Wait();
            OnUi("open", () =>
            {
                _application = new Application(_userName, _userAddress);
                _explorer = new Explorer(Folder("inbox"));
                _application.Explorers.Add(_explorer);
            });
        }

        private void Start()
        {
            OnUi("start", () =>
            {
                _addIn = new ActOutlookAddIn.ThisAddIn();
                _addIn.RunStartup(_application);
                _ribbon = _addIn.GetRibbons().OfType<RibbonBase>().First();
                _ribbon.RaiseLoad(new RibbonUI());
            }, withContext: true);
            // Logon is raised as a second UI call, so the add-in's startup and its ribbon Load
            // handler have both run before MAPILogonComplete fires.
            OnUi("logon", _application.RaiseMAPILogonComplete);
        }

        private void UiThread()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            _pump = new Control();
            _pump.CreateControl();
            _uiContext = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_uiContext);
            // Windows are noticed only on this 200 ms tick, so a form shown and closed between two
            // ticks is never printed.
            var watcher = new System.Windows.Forms.Timer { Interval = 200 };
            watcher.Tick += (sender, e) => WatchWindows();
            watcher.Start();
            _ready.Set();
            System.Windows.Forms.Application.Run();
        }

        /// <summary>
        /// Prints each window that the add-in opens; a message box is answered with OK, as a
        /// person would.
        /// </summary>
        private void WatchWindows()
        {
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
            {
                if (!_seen.Add(form)) continue;
                // A form counts as a message box only if its type has a private instance field
                // named msgbox_text. It is answered with OK at once, unlike Outlook, where it
                // would wait for a person.
                var message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form);
                if (message != null)
                {
                    Console.WriteLine($"[message box] {form.Text}: {message}");
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                }
                else
                {
                    Console.WriteLine($"[window] {Describe(form)}");
                    form.FormClosed += (sender, e) => _seen.Remove(form);
                }
            }
        }

        private static string Describe(Form form)
            => form.Text + ": " + string.Join(" | ", Texts(form).Where(t => !string.IsNullOrWhiteSpace(t)));

        private static IEnumerable<string> Texts(Control control)
            => control.Controls.Cast<Control>().SelectMany(c => new[] { c.Text }.Concat(Texts(c)));

        /// <summary>
        /// Runs on the UI thread; an exception is printed and swallowed, as Outlook does. As in
        /// Outlook, the add-in's event handlers run with no synchronization context; only its
        /// start has the UI thread's.
        /// </summary>
        private void OnUi(string what, System.Action action, bool withContext = false)
        {
            _pump.Invoke((MethodInvoker)(() =>
            {
                var context = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(withContext ? _uiContext : null);
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"! {what}: {ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(context);
                }
            }));
        }

        public void Stop()
        {
            // ExitThread is queued rather than invoked, and the join gives up after five seconds,
            // so Stop returns even if the UI thread does not end.
            _pump.BeginInvoke((MethodInvoker)System.Windows.Forms.Application.ExitThread);
            _uiThread.Join(5000);
            Console.Out.Flush();
        }

        /// <summary>Runs one scenario command; false ends the scenario.</summary>
        public bool Run(string line)
        {
            var words = Tokenize(line);
            // A word containing = becomes a named value, split at its first =, so body=a=b gives
            // body "a=b". A repeated name makes ToDictionary throw here, outside OnUi.
            var named = words.Skip(1).Where(w => w.Contains("=")).ToDictionary(w => w.Substring(0, w.IndexOf('=')), w => w.Substring(w.IndexOf('=') + 1));
            var plain = words.Skip(1).Where(w => !w.Contains("=")).ToList();
            switch (words[0])
            {
                case "start": Start(); break;
                case "mail": OnUi(line, () => Mail(plain[0], named)); break;
                case "meeting": OnUi(line, () => Meeting(named, plain)); break;
                case "select": OnUi(line, () => Select(plain[0], plain.Skip(1).Select(int.Parse))); break;
                case "reply": OnUi(line, () => Reply(int.Parse(plain[0]))); break;
                case "delete": OnUi(line, () => Folder(plain[0]).Items.Remove(Folder(plain[0]).Items[int.Parse(plain[1])])); break;
                case "folder": OnUi(line, () => Folder(plain[0]).Folders.Add(plain[1])); break;
                case "list": OnUi(line, () => List(Folder(plain[0]))); break;
                case "click": OnUi(line, () => Click(plain[0])); break;
                case "database": OnUi(line, () => PickDatabase(string.Join(" ", plain))); break;
                case "ribbon": OnUi(line, PrintRibbon); break;
                case "forms": OnUi(line, () => { foreach (Form f in System.Windows.Forms.Application.OpenForms) Console.WriteLine("  " + Describe(f)); }); break;
                case "wait": Wait(plain[0]); break;
                case "quit":
                    OnUi(line, () =>
                    {
                        _application.RaiseQuit();
                        _addIn?.RunShutdown();
                    });
                    return false;
                default: Console.WriteLine("! unknown command: " + words[0]); break;
            }
            return true;
        }

        private static List<string> Tokenize(string line)
        {
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false;
            foreach (char c in line + " ")
            {
                if (c == '"') quoted = !quoted;
                else if (c == ' ' && !quoted)
                {
                    if (word.Length > 0) words.Add(word.ToString());
                    word.Clear();
                }
                else word.Append(c);
            }
            return words;
        }

        /// <summary>inbox, sent, calendar or contacts, then subfolders: inbox/Projects.</summary>
        private Folder Folder(string path)
        {
            var parts = path.Split('/');
            var defaults = new Dictionary<string, OlDefaultFolders>(StringComparer.OrdinalIgnoreCase)
            {
                ["inbox"] = OlDefaultFolders.olFolderInbox, ["sent"] = OlDefaultFolders.olFolderSentMail,
                ["calendar"] = OlDefaultFolders.olFolderCalendar, ["contacts"] = OlDefaultFolders.olFolderContacts
            };
            var folder = (Folder)_application.Session.GetDefaultFolder(defaults[parts[0]]);
            foreach (var name in parts.Skip(1))
                folder = folder.Folders.Cast<Folder>().First(f => f.Name == name);
            return folder;
        }

        /// <summary>"Ann Lee &lt;ann@alpha.example&gt;" or "ann@alpha.example".</summary>
        private static AddressEntry Entry(string text)
        {
            int open = text.IndexOf('<');
            return open < 0
                ? new AddressEntry(text.Trim(), text.Trim())
                : new AddressEntry(text.Substring(0, open).Trim(), text.Substring(open + 1).TrimEnd('>', ' '));
        }

        private AddressEntry Me => _application.Session.CurrentUser.AddressEntry;

        private void AddRecipients(OutlookItem item, Dictionary<string, string> named, string key, OlMailRecipientType type)
        {
            if (!named.TryGetValue(key, out var list)) return;
            foreach (var address in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                item.Recipients.Add(new Recipient(Entry(address)) { Type = (int)type });
        }

        private void Mail(string folderPath, Dictionary<string, string> named)
        {
            bool sent = folderPath.StartsWith("sent", StringComparison.OrdinalIgnoreCase);
            var mail = new MailItem(_application, named.TryGetValue("from", out var from) ? Entry(from) : Me)
            {
                Subject = named.TryGetValue("subject", out var subject) ? subject : string.Empty,
                Body = named.TryGetValue("body", out var body) ? body : string.Empty,
                Sent = true,
                SentOn = DateTime.Now.AddSeconds(-1),
                ReceivedTime = DateTime.Now
            };
            mail.HTMLBody = $"<html><body><p>{mail.Body}</p><img src=\"cid:logo\"></body></html>";
            AddRecipients(mail, named, "to", OlMailRecipientType.olTo);
            AddRecipients(mail, named, "cc", OlMailRecipientType.olCC);
            AddRecipients(mail, named, "bcc", OlMailRecipientType.olBCC);
            Folder(folderPath).Deliver(mail);
            // Every item is created as already sent. Only an item delivered to a folder path that
            // does not start with sent raises NewMailEx, standing for arriving mail.
            if (!sent)
                _application.RaiseNewMailEx(mail.EntryID);
        }

        private void Meeting(Dictionary<string, string> named, List<string> flags)
        {
            var meeting = new AppointmentItem(_application, Entry(named["from"]))
            {
                Subject = named.TryGetValue("subject", out var subject) ? subject : string.Empty,
                Body = named.TryGetValue("body", out var body) ? body : string.Empty,
                Location = named.TryGetValue("location", out var location) ? location : string.Empty,
                Start = DateTime.Parse(named["start"]),
                End = DateTime.Parse(named["end"]),
                AllDayEvent = flags.Contains("allday"),
                ResponseRequested = true,
                ResponseStatus = flags.Contains("accepted") ? OlResponseStatus.olResponseAccepted : OlResponseStatus.olResponseNotResponded
            };
            AddRecipients(meeting, named, "to", OlMailRecipientType.olTo);
            Folder("calendar").Deliver(meeting);
        }

        private static void List(Folder folder)
        {
            foreach (Folder child in folder.Folders)
                Console.WriteLine($"  folder {child.Name}");
            foreach (object item in folder.Items)
                Console.WriteLine($"  item {((OutlookItem)item).Subject}");
        }

        private void Select(string folderPath, IEnumerable<int> numbers)
        {
            var folder = Folder(folderPath);
            _explorer.SwitchFolder(folder);
            _explorer.Select(numbers.Select(n => folder.Items[n]));
        }

        private void Reply(int number)
        {
            var original = (MailItem)_explorer.Selection[number];
            var reply = new MailItem(_application, Me) { Subject = "RE: " + original.Subject, To = original.SenderEmailAddress };
            // The reply is only set as the inline response in the explorer; nothing is sent.
            _explorer.ActiveInlineResponse = reply;
        }

        private IEnumerable<RibbonControl> Controls()
            => _ribbon.Tabs.SelectMany(t => t.Groups).SelectMany(g => new RibbonControl[] { g }.Concat(g.Items));

        private void Click(string name)
        {
            var button = Controls().OfType<RibbonButton>().First(b => b.Name == name);
            if (!button.Enabled)
                Console.WriteLine($"  {name} is disabled");
            else
                button.PerformClick();
        }

        private void PickDatabase(string name)
        {
            var dropDown = Controls().OfType<RibbonDropDown>().First();
            dropDown.Pick(dropDown.Items.First(i => i.Label == name));
        }

        private void PrintRibbon()
        {
            foreach (var tab in _ribbon.Tabs)
            {
                Console.WriteLine($"  tab {tab.Label}");
                foreach (var control in Controls())
                {
                    string state = control is RibbonGroup ? "" : control.Enabled ? " [enabled]" : " [disabled]";
                    string tip = string.IsNullOrEmpty(control.SuperTip) ? "" : $" (tip: {control.SuperTip})";
                    Console.WriteLine($"  {control.Name}: {control.Label}{state}{(control.Visible ? "" : " [hidden]")}{tip}");
                    if (control is RibbonDropDown dropDown)
                        foreach (var item in dropDown.Items)
                            Console.WriteLine($"    {(item == dropDown.SelectedItem ? "*" : "-")} {item.Label}");
                }
            }
        }

        /// <summary>wait 500 (milliseconds), or wait CONTROL: until that ribbon control is enabled.</summary>
        private void Wait(string what)
        {
            if (int.TryParse(what, out int milliseconds))
            {
                Thread.Sleep(milliseconds);
                return;
            }
            var deadline = DateTime.Now.AddSeconds(30);
            bool enabled = false;
            while (!enabled && DateTime.Now < deadline)
            {
                // A ribbon that has not loaded yet counts as enabled, so a wait before start
                // returns at once. Otherwise the loop polls every 100 ms for up to 30 seconds.
                OnUi("wait", () => enabled = _ribbon == null || Controls().First(c => c.Name == what).Enabled);
                if (!enabled) Thread.Sleep(100);
            }
            Console.WriteLine(enabled ? $"  {what} is enabled" : $"  {what} is still disabled");
        }
    }
}
