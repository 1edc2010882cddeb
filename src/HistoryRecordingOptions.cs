/*
 * Builds option wrappers for the active or primary database held by the shared database service,
 * creating a new wrapper on each call.
 */
using ActOutlookAddIn.Services;

namespace ActOutlookAddIn
{
    public static class HistoryRecordingOptions
    {
        /// <summary>
        /// LogSupport uses this as the source name of every log entry.
        /// </summary>
        public const string LogSource = "HistoryRecordingOptions";

        public static OptionsWrapper GetActivePreferences()
        {
            IActDatabaseService dbService = ServiceContainer.Current.Get<IActDatabaseService>();
            return new OptionsWrapper(dbService.ActiveDatabase);
        }

        public static OptionsWrapper GetPrimaryPreferences()
        {
            IActDatabaseService dbService = ServiceContainer.Current.Get<IActDatabaseService>();
            return new OptionsWrapper(dbService.PrimaryDatabase);
        }

    }
}
