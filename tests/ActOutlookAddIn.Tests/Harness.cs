/*
 * Start helper programs under mono and talk to the web API server process over HTTP. CrmServer
 * copies the base data.json into a new temp folder, optionally edited by the caller, starts the
 * server on a free loopback port, and collects its output so the constructor can wait for
 * "listening" and tests can search the log. Requests carry a bearer token that is fetched once
 * with basic authentication and then cached. Outlook pipes a scenario into the host program with
 * HOME pointed at a separate home, where Register has written the database registration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ActOutlookAddIn.Tests
{
    /// <summary>The web API server stand-in, in its own process, on a free loopback port.</summary>
    public sealed class CrmServer : IDisposable
    {
        /// <summary>
        /// The folder that holds data.json and the helper executables.
        /// </summary>
        public static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// One client shared by every server instance.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly Process _process;
        /// <summary>
        /// The output arrives on another thread, so every read and write of the log takes the lock.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Null until the first request; Token fills it.
        /// </summary>
        private string _token;

        public CrmServer(Action<JObject> editData = null)
        {
            Port = FreePort();
            var data = JObject.Parse(File.ReadAllText(Path.Combine(BinDir, "data.json")));
            // The edit runs on the parsed copy before it is written, so the base data.json never
            // changes.
            editData?.Invoke(data);
            DataFile = Path.Combine(NewFolder(), "data.json");
            File.WriteAllText(DataFile, data.ToString());
            _process = Mono("WebApiServer.exe", $"serve --port {Port} --data \"{DataFile}\"", null);
            _process.OutputDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            // Waits up to 100 × 100 ms, about ten seconds, for the server's ready line, and goes
            // on without it if the line never comes.
            for (int i = 0; i < 100 && !Log.Contains("listening"); i++) Thread.Sleep(100);
        }

        public int Port { get; }
        public string DataFile { get; }
        public string Url => "http://127.0.0.1:" + Port;
        public string Log { get { lock (_log) return _log.ToString(); } }

        public static string NewFolder()
        {
            // The "N" format leaves out the dashes.
            string folder = Path.Combine(Path.GetTempPath(), "addin-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free port; stopping the listener releases
            // that port so the server can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process Mono(string exe, string arguments, IDictionary<string, string> environment, string workDir = null, string dir = null)
        {
            // dir sets both where the executable lives and the default working folder; workDir
            // changes only the working folder.
            var info = new ProcessStartInfo("mono", $"\"{Path.Combine(dir ?? BinDir, exe)}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = workDir ?? dir ?? BinDir
            };
            // Native libraries placed next to the executable are found through this path.
            info.EnvironmentVariables["LD_LIBRARY_PATH"] = dir ?? BinDir;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The caller's variables are applied last, so they can override the two set above.
            foreach (var pair in environment ?? new Dictionary<string, string>())
                info.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        /// <summary>Registers this server's database in the registry kept under home.</summary>
        public void Register(string home, int index = 1, bool isDefault = true, string database = null, int? port = null)
        {
            // bool.ToString gives "True", so the value is lower-cased; the port argument can
            // register a port other than this server's own.
            var process = Mono("WebApiServer.exe", $"register --port {port ?? Port} --data \"{DataFile}\" --index {index} --default {isDefault.ToString().ToLower()}" +
                (database == null ? "" : $" --database {database}"), new Dictionary<string, string> { ["HOME"] = home });
            // The registration must exist before the add-in or the host reads it.
            process.WaitForExit();
        }

        private string Token()
        {
            if (_token != null) return _token;
            var request = new HttpRequestMessage(HttpMethod.Get, Url + "/authorize");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("pat:secret")));
            // The reply is a JSON string, so its quotes are trimmed to leave the bare token.
            return _token = Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result.Trim('"');
        }

        public JToken Send(HttpMethod method, string path, JToken body = null)
        {
            var request = new HttpRequestMessage(method, Url + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token());
            if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            string text = Http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
            // An empty reply becomes null instead of a parse error.
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        /// <summary>
        /// The cast throws if the route returns something other than an array.
        /// </summary>
        public JArray Get(string path) => (JArray)Send(HttpMethod.Get, path);

        /// <summary>Polls until the list fits, for what the add-in writes off its UI thread.</summary>
        public JArray WaitFor(string path, Func<JArray, bool> until, int seconds = 20)
        {
            // Checks once before sleeping; at the deadline it returns the last list even if it
            // does not fit, and the caller's assert decides.
            JArray list = Get(path);
            for (var end = DateTime.Now.AddSeconds(seconds); !until(list) && DateTime.Now < end; list = Get(path))
                Thread.Sleep(200);
            return list;
        }

        public static string[] Ids(JToken history) => history["Contacts"].Select(c => (string)c["Id"]).OrderBy(i => i).ToArray();

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, which is
            // ignored here.
            try { _process.Kill(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>The Outlook host stand-in playing a scenario, with its own home (registry, files).</summary>
    public static class Outlook
    {
        /// <summary>
        /// The opening lines of a scenario that starts the add-in and waits until its command is
        /// available.
        /// </summary>
        public const string Ready = "start\nwait QuickAttachToContacts\n";

        public static string Run(string home, string scenario, IDictionary<string, string> environment = null, string workDir = null, string hostDir = null)
        {
            // The caller's dictionary is copied, so forcing HOME does not change it.
            var env = new Dictionary<string, string>(environment ?? new Dictionary<string, string>()) { ["HOME"] = home };
            var process = CrmServer.Mono("OutlookHost.exe", "", env, workDir, hostDir);
            var output = new StringBuilder();
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // A quit line is always appended, and closing the input tells the host that no more
            // lines will come.
            process.StandardInput.Write(scenario + "\nquit\n");
            process.StandardInput.Close();
            // After two minutes the host is killed; the second call to WaitForExit waits until the
            // redirected output has been read in full.
            if (!process.WaitForExit(120000)) process.Kill();
            process.WaitForExit();
            // The full output is also saved in the home folder.
            lock (output) { File.WriteAllText(Path.Combine(home, "host.log"), output.ToString()); return output.ToString(); }
        }

        /// <summary>Server data whose user has already set up the add-in.</summary>
        public static void SetUp(JObject data) => Preference(data, "U1_EMAIL/ACTEMAIL/INITIALOUTLOOKSETUPDATE", DateTime.Now.AddDays(-1).ToString("s"));

        public static void Preference(JObject data, string name, string value)
        {
            var preferences = (JArray)data["preferences"];
            // Looks up the entry by its lower-case name key, changes its value if it is found, and
            // adds a new entry otherwise.
            var existing = preferences.FirstOrDefault(p => (string)p["name"] == name);
            if (existing != null) existing["value"] = value;
            else preferences.Add(new JObject { ["id"] = "p" + preferences.Count + 100, ["name"] = name, ["value"] = value });
        }

        /// <summary>A new home with the server's database registered in it.</summary>
        public static string Home(CrmServer server)
        {
            // Each call gives a new, empty home, so registrations from one run do not reach
            // another.
            string home = CrmServer.NewFolder();
            server.Register(home);
            return home;
        }
    }
}
