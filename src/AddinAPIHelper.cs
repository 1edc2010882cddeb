/*
 * Sets up the database service for the add-in and later activates its primary database. The
 * constructor creates the service, registers it in the shared container, initialises it and starts
 * the container. PrepareApi runs an old address-book cleanup, hands the UI scheduler and
 * dispatcher to that same registered service, and then asks it to activate the primary database by
 * name.
 */
using ActOutlookAddIn.Services;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ActOutlookAddIn
{
    /// <summary>
    /// Mainly used for database/contacts stuff
    /// </summary>
    public class AddinAPIHelper
    {
        public static Act.WebAPI.ActDatabaseConfiguration ApiConfiguration;

        [DllImport("Kernel32", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
        public static extern int GetCurrentWin32ThreadId();
        /// <summary>
        /// Resolved from the container on every access, so it always reflects the registered
        /// service's current primary database.
        /// </summary>
        public ActDatabase PrimaryContainer => ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase;
        private string TypeName => GetType().Name;

        public AddinAPIHelper()
        {
            var databaseService = new ActDatabaseService();
            // Registered before Initalize and Startup run, so PrimaryContainer and PrepareApi
            // resolve this same instance.
            ServiceContainer.Current.RegisterInstance<IActDatabaseService>(databaseService);
            databaseService.Initalize();
            ServiceContainer.Startup();
        }

        public bool IsConfigurationSetup()
        {
            return PrimaryContainer.Configuration.IsInitialized();
        }

        private static TaskScheduler _uiScheduler = null;

        private DateTimeOffset _mostRecentContactCreated = DateTimeOffset.MinValue;

        public async Task<bool> PrepareApi(TaskScheduler scheduler, Dispatcher dispatcher)
        {
            ServiceContainer.Logger.BeginMethod(TypeName, "PrepareApi");

            OldAddressBookCleanupModule module = new OldAddressBookCleanupModule();
            module.DoCleanup();

            _uiScheduler = scheduler;
            ServiceContainer.Logger.LogDebug($"PrepareApi @ Get BearerToken");
            var dbService = ServiceContainer.Current.Get<IActDatabaseService>();
            // Both are set before ActivateDatabase is awaited below.
            dbService.Scheduler = scheduler;
            dbService.Dispatcher = dispatcher;

            return await dbService.ActivateDatabase(dbService.PrimaryDatabase.Name);
        }

        public void Shutdown()
        {
            ServiceContainer.Logger.LogDebug("Shutdown");
        }
    }
}
