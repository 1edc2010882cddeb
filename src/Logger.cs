/*
 * Writes timestamped debug lines to a per-session file under the local application data folder,
 * but only when the DebugLog app setting is "true" in any casing. The constructor decides once
 * whether logging is on and opens the file. WriteDebug then appends one line per call, tagged with
 * managed and OS thread details, and flushes it at once.
 */
using System;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ActOutlookAddIn
{
    public class LogEntry
    {
        public int managedThreadId;
        public int currentWin32ThreadId;
        public bool isThreadPoolThread;
        public bool isBackground;
        public ApartmentState apartmentState;
        public string source;
        public string text;
    }

    public class Logger
    {
        /// <summary>
        /// Returns the OS thread id, which differs from the managed thread id; WriteDebug writes it
        /// in hex with at least four digits.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
        public static extern Int32 GetCurrentWin32ThreadId();

        readonly StreamWriter logStream;
        private bool _logging = false;

        public Logger()
        {
            object appval = ConfigurationManager.AppSettings["DebugLog"];
            _logging = appval != null && appval.ToString().ToLower() == "true";

            if (!_logging)
                return;

            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ActOutlookAddIn");

            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            // Names the file by local start time down to the second, so two loggers created within
            // the same second open the same file, which Append mode and ReadWrite sharing permit.
            string logFileName = Path.Combine(logFolder, DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");

            logStream = new StreamWriter(new FileStream(logFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }

        public void WriteDebug(string source, string text)
        {
            // When logging is off, logStream was never opened, so this early return keeps the
            // write below from failing.
            if (!_logging)
                return;

            string textLine = String.Format("{0}, {1} * {2}, ManagedThreadId: {3} [0x{4}], IsThreadPoolThread: {5}, IsBackground: {6}, ApartmentState: {7}", DateTime.Now.ToString("O"), source, text, Thread.CurrentThread.ManagedThreadId, GetCurrentWin32ThreadId().ToString("x4"), Thread.CurrentThread.IsThreadPoolThread, Thread.CurrentThread.IsBackground, Thread.CurrentThread.ApartmentState);

            logStream.WriteLine(textLine);
            logStream.Flush();
        }
    }
}
