/*
 * Implements the add-in's logging interface on top of a Logger. Every message, errors included, is
 * written at debug level under one shared source name.
 */
using Act.WebAPI;
using System;
using System.Runtime.CompilerServices;
using Act.WebAPI.Exceptions;

namespace ActOutlookAddIn
{
    public class LogSupport : ILogSupport
    {
        private readonly Logger _log;
        public Logger LogWriter { get => _log; }

        public LogSupport()
        {
            _log = new Logger();
        }

        /// <summary>
        /// CallerMemberName fills method with the caller's name. Web API errors log their status
        /// code and COM errors their error code, a cancelled task is logged as a missing token, and
        /// any other exception logs only its message.
        /// </summary>
        public void LogError(Exception exception, [CallerMemberName] string method = "")
        {
            if (exception is WebApiException webApiException)
            {
                _log.WriteDebug(HistoryRecordingOptions.LogSource, $"{method} * {nameof(WebApiException)}: {webApiException.StatusCode} {webApiException.Message}");
            }
            else if (exception is System.Runtime.InteropServices.COMException comException)
            {
                _log.WriteDebug(HistoryRecordingOptions.LogSource, $"{method} * {nameof(System.Runtime.InteropServices.COMException)}: {comException.ErrorCode} {comException.Message}");
            }
            else if (exception is System.Threading.Tasks.TaskCanceledException cancelException)
            {
                _log.WriteDebug(HistoryRecordingOptions.LogSource, $"{method} @ {nameof(System.Threading.Tasks.TaskCanceledException)}: No Token (Task Cancelled)");
            }
            else
                _log.WriteDebug(HistoryRecordingOptions.LogSource, $"{method} @ failed: {exception.Message}");
        }

        public void LogDebug(string message)
        {
            _log.WriteDebug(HistoryRecordingOptions.LogSource, message);
        }

        /// <summary>
        /// Writes nothing when condition is false.
        /// </summary>
        public void LogDebug(bool condition, string message)
        {
            if (condition)
                _log.WriteDebug(HistoryRecordingOptions.LogSource, message);
        }

        /// <summary>
        /// Pairs with EndMethod to bracket a method in the log as &gt;&gt;Type_Method() and
        /// &lt;&lt;Type_Method.
        /// </summary>
        public void BeginMethod(string typeName, [CallerMemberName] string methodName = "")
        {
            _log.WriteDebug(HistoryRecordingOptions.LogSource, $">>{typeName}_{methodName}()");
        }

        public void EndMethod(string typeName, [CallerMemberName] string methodName = "")
        {
            _log.WriteDebug(HistoryRecordingOptions.LogSource, $"<<{typeName}_{methodName}");
        }
    }
}
