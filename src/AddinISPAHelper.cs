/*
 * Starts an external sync program and sends it sync commands through a Win32 window message. The
 * constructor looks for the program's executable under the install path read from the registry,
 * first through the 32-bit lookup and then the 64-bit one, and records whether it was found.
 * StartSync maps the requested target to a command code and finds the program's dialog window by
 * class name. If no window exists and the program is installed, it launches the program, then
 * posts the command to that window. The window handle is kept in a field that StartSync and
 * LaunchSync share.
 */
using Act.WebAPI;
using ActOutlookAddIn.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ActOutlookAddIn
{
    /// <summary>
    /// Mainly used for Integration Services for Act (ISPA) stuff
    /// NOTE: not an ExplorerWrapper
    /// </summary>
    public class AddinISPAHelper
    {
        /// <summary>
        /// Selects which registry key GetActInstallPath reads the install path from.
        /// </summary>
        public enum ServiceProviderType
        {
            Windows,
            Web
        }

        /// <summary>
        /// Chooses both the command code StartSync posts and the -user argument LaunchSync passes.
        /// </summary>
        public enum SyncRequestType
        {
            Outlook,
            Google
        }

        const string LOG_SOURCE = "AddinISPAHelper";
        private ILogSupport _log;

        #region Win32 support for interprocess comm
        /// <summary>
        /// ACT version number.
        /// </summary>
        private const UInt32 ACT_VERSION = 2592;

        /// <summary>
        /// Returns the handle of a top-level window matched by class name, or 0 when there is none;
        /// here the handle is kept as an int.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindowA", SetLastError = true)]
        private static extern int FindWindow(string lpClassName,
                                              string lpWindowName);

        /// <summary>
        /// Queues the message and returns without waiting for the target window to process it.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern int PostMessage(IntPtr hWnd, int wMsg,
                                                IntPtr wParam, IntPtr lParam);

        [DllImport("User32.dll", SetLastError = true)]
        public static extern int SendMessageTimeout(IntPtr hWnd, UInt32 Msg,
                                                IntPtr wParam, IntPtr lParam,
                                                UInt32 fuFlags, UInt32 timeout,
                                                IntPtr lpdwResult);

        // Define the custom window message used to communicate
        // with the ISPA App while it is open. The user can perform
        // a manual sync at any time with the ISPA dialog open,
        // and this assists in keeping ISPA modeless.
        //
        // ALL COMMANDS ARE HANDLED VIA WM_ISPA_MSG
        private const int WM_USER = 1024; // 0x400
        /// <summary>
        /// Every command code below travels as the wParam of this single message, with ACT_VERSION
        /// as the lParam.
        /// </summary>
        private const int WM_ISPA_MSG = WM_USER + 1594;
        #endregion

        /// <summary>
        /// Defined in Integration Services Patch for Act!/ISPA.h
        /// </summary>
        public const UInt32 RELOAD_SETTINGS = 0;
        public const UInt32 OUTLOOK_SYNC = 1;
        public const UInt32 GOOGLE_SYNC = 2;
        public const UInt32 HALT_SYNC = 3;
        public const UInt32 VERIFY_URL = 4;

        /// <summary>
        /// Relative path; SyncIsAvailable joins it to the registry install path.
        /// </summary>
        const string SYNC_PROCESS_PATH = @"Integration Services Patch for Act!\ISPA.EXE";
        /// <summary>
        /// Passed to WaitForInputIdle, which takes milliseconds.
        /// </summary>
        const int WAIT_FOR_SYNC_PROCESS_IDLE = 5000; // milliseconds

        /// <summary>
        /// Set once in the constructor. While it is false, StartSync neither launches the program
        /// nor posts a command.
        /// </summary>
        private readonly bool _syncIsAvailable = false;
        /// <summary>
        /// Full path of the executable when it was found; otherwise null.
        /// </summary>
        private readonly string _syncProcessFullPath = null;

        /// <summary>
        /// StartSync looks the window up first, and LaunchSync refreshes it after a launch, so
        /// StartSync's second check sees the new window.
        /// </summary>
        private Int32 _windowHandle = 0;

        /// <summary>
        /// Availability is checked only here, so a program installed after this helper is built is
        /// not noticed.
        /// </summary>
        public AddinISPAHelper(ServiceProviderType serviceProviderType)
        {
            _log = ServiceContainer.Current.Get<ILogSupport>();
            _syncIsAvailable = SyncIsAvailable(serviceProviderType, out _syncProcessFullPath);
            _log.LogDebug(_syncIsAvailable ? $"{LOG_SOURCE} * SyncIsAvailable[{_syncProcessFullPath}]" : $"!!! {LOG_SOURCE} * Sync NOT FOUND (not installed?)");
        }

        /// <summary>
        /// Copied from the sample project and modified to support multiple sync requests (Outlook, Google, etc.)
        /// </summary>
        public void StartSync(SyncRequestType syncRequestType)
        {
            try
            {
                _log.LogDebug(">>StartSync");
                // These defaults remain for any request type the switch does not handle, which
                // then sends RELOAD_SETTINGS.
                string syncTarget = "Unknown";
                uint command = RELOAD_SETTINGS;
                string commandName = "RELOAD_SETTINGS";
                string resultMessage = string.Empty;

                switch (syncRequestType)
                {
                    case SyncRequestType.Outlook:
                        syncTarget = "Outlook";
                        command = OUTLOOK_SYNC;
                        commandName = "OUTLOOK_SYNC";
                        break;

                    case SyncRequestType.Google:
                        syncTarget = "Google";
                        command = GOOGLE_SYNC;
                        commandName = "GOOGLE_SYNC";
                        break;
                }

                _log.LogDebug($"StartSync * syncTarget {syncTarget} command {commandName} ({command})");

                // Looked up on every call, so a dialog that is already open receives the command
                // instead of a second launch.
                _windowHandle = FindWindow("ActISPADlg", null);
                _log.LogDebug($"StartSync * windowHandle={_windowHandle}");
                if (_syncIsAvailable)
                {
                    // A zero handle means no dialog is open; LaunchSync may then set
                    // _windowHandle.
                    if (_windowHandle == 0)
                    {
                        // Returns true when the ISPA dialog has been located and sync started
                        if (!LaunchSync(syncRequestType))
                        {
                            _log.LogDebug($"StartSync * tried to launch sync");
                            resultMessage = $"Failed launching external contacts/calendar sync ({syncTarget})";
                        }
                    }

                    // Checked again after a launch attempt. Example: with no window open, a Google
                    // request makes LaunchSync start the program and find its window, so command 2
                    // (GOOGLE_SYNC) is then posted here.
                    if (_windowHandle != 0)
                    {
                        _log.LogDebug($"StartSync * sending command {commandName}");
                        // Posting does not wait for the dialog, so the result only shows whether
                        // the message was queued.
                        int result = PostMessage((System.IntPtr)_windowHandle, WM_ISPA_MSG, (IntPtr)command, (IntPtr)ACT_VERSION);
                        _log.LogDebug($"StartSync * command result {result}");
                        resultMessage = $"Sent sync command {commandName} to {syncTarget}";
                    }
                }
                else
                {
                    resultMessage = $"Sync application not found";
                }

                _log.LogDebug($"StartSync * {resultMessage}");
                _log.LogDebug("<<StartSync");
            }
            catch (Exception ex)
            {
                // Any exception, including one from the Win32 calls, is logged and swallowed so
                // the caller carries on.
                _log.LogDebug($"!!! StartSync * failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the executable with arguments for the target, waits up to
        /// WAIT_FOR_SYNC_PROCESS_IDLE for it to become idle, then looks up its dialog window.
        /// Returns true whenever the idle wait succeeded, even if the window lookup after it still
        /// yields 0.
        /// </summary>
        private bool LaunchSync(SyncRequestType syncRequestType)
        {
            bool launched = false;

            try
            {
                _log.LogDebug(">>LaunchSync");

                string argString = "-icon";

                switch (syncRequestType)
                {
                    case SyncRequestType.Outlook:
                        // Example: Outlook gives "-icon -user=o" and Google gives "-icon -user=g";
                        // any other type gives only "-icon".
                        argString = String.Join(" ", argString, "-user=o");
                        break;

                    case SyncRequestType.Google:
                        argString = String.Join(" ", argString, "-user=g");
                        break;
                }

                bool isIdle = false;
                _log.LogDebug(string.Format("LaunchSync * starting process {0} {1}", _syncProcessFullPath, argString));
                // Disposing the Process object after the wait releases its handle without stopping
                // the started program.
                using (Process syncProcess = new Process())
                {
                    // The -user argument must follow the -icon argument.
                    syncProcess.StartInfo.FileName = _syncProcessFullPath;
                    syncProcess.StartInfo.Arguments = argString;
                    syncProcess.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(_syncProcessFullPath);
                    syncProcess.StartInfo.CreateNoWindow = false;
                    syncProcess.Start();

                    _log.LogDebug($"LaunchSync * waiting for process idle");
                    // Returns false if the program has not reached an idle input loop in time. It
                    // throws for a process with no graphical interface, and the catch below logs
                    // that.
                    isIdle = syncProcess.WaitForInputIdle(WAIT_FOR_SYNC_PROCESS_IDLE);
                }

                if (isIdle)
                {
                    _log.LogDebug($"LaunchSync * got idle, finding window");
                    _windowHandle = FindWindow("ActISPADlg", null);
                    launched = true;
                    _log.LogDebug($"LaunchSync * windowHandle={_windowHandle}, launched={launched}");
                }
                else
                {
                    _log.LogDebug($"LaunchSync * not idle by {WAIT_FOR_SYNC_PROCESS_IDLE} seconds");
                }

                _log.LogDebug($"<<LaunchSync");
            }
            catch (Exception ex)
            {
                _log.LogDebug($"!!! LaunchSync * failed: {ex.Message}");
            }

            return launched;
        }

        /// <summary>
        /// Tries the 32-bit registry install path first and then the 64-bit one. When the registry
        /// value is missing, the empty fallback makes Path.Combine return just SYNC_PROCESS_PATH,
        /// which File.Exists resolves against the current directory.
        /// </summary>
        private bool SyncIsAvailable(ServiceProviderType serviceProviderType, out string syncProcessFullPath)
        {
            bool isAvailable = false;
            syncProcessFullPath = null;
            try
            {
                _log.LogDebug(">>SyncIsAvailable");
                // default: check 32 bit path
                string testPath = Path.Combine(GetActInstallPath(serviceProviderType) ?? string.Empty, SYNC_PROCESS_PATH);
                // The assignment inside the condition both stores the result and picks the branch.
                if (isAvailable = File.Exists(testPath))
                {
                    syncProcessFullPath = testPath;
                }
                else
                {
                    testPath = Path.Combine(GetActInstallPath(serviceProviderType, true) ?? string.Empty, SYNC_PROCESS_PATH);
                    // Example: an install path of C:\Program Files\Act becomes C:\Program Files
                    // (x86)\Act\Integration Services Patch for Act!\ISPA.EXE.
                    testPath = testPath.Replace(@"Program Files", @"Program Files (x86)");
                    _log.LogDebug("SyncIsAvailable 64bit path:" + testPath);
                    if (isAvailable = File.Exists(testPath))
                    {
                        syncProcessFullPath = testPath;
                    }
                }
                _log.LogDebug($"<<SyncIsAvailable * found? {isAvailable}");
            }
            catch (Exception ex)
            {
                // After an exception the method returns false and the path stays null; the
                // constructor stores both.
                _log.LogDebug($"SyncIsAvailable * {ex.Message}");
            }
            return isAvailable;
        }

        /// <summary>
        /// Uses the 32-bit registry lookup.
        /// </summary>
        public static string GetActInstallPath(ServiceProviderType serviceProviderType)
        {
            return GetActInstallPath(serviceProviderType, false);
        }

        public static string GetActInstallPath(ServiceProviderType serviceProviderType, bool is64bit)
        {
            // Windows reads the key Act\Install and Web reads the web integration key; both fetch
            // the value named InstallPath.
            var registryRoot = serviceProviderType == ServiceProviderType.Windows
            ? @"Act\Install"
            : @"ACT Premium for Web Outlook Integration";

            if (!is64bit)
            {
                return Utilities.HKLMSOFTWARE_KeyValue(registryRoot, "InstallPath");
            }
            else
            {
                return Utilities.HKLMSOFTWARE_KeyValue64(registryRoot, "InstallPath");
            }
        }
    }
}
