using Act.WebAPI;
using Act.WebAPI.Repository;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace ActOutlookAddIn.Services
{
    /// <summary>
    /// One configured database: its registry configuration, its API client and the services
    /// built on that client.
    /// </summary>
    public class ActDatabase
    {
        private readonly ILogSupport _log;

        public ActDatabase(ActDatabaseConfiguration configuration)
        {
            _log = ServiceContainer.Logger;
            Configuration = configuration;
            var client = new ApiClient(configuration);
            Api = client;
            Preferences = new PreferenceService(client, _log);
            Contacts = new ContactService(client, client.Companies, client.Groups, client, _log);
            Activities = new ActivityService(client, client, Preferences, Contacts, _log);
            Groups = new GroupService(client, client.Groups, _log);
            Companies = new CompanyService(client, _log);
            Users = new UserService(client, _log);
        }

        public string Name => Configuration.Database;

        public bool IsPrimary { get; set; }

        public bool Connected { get; set; }

        public ActDatabaseConfiguration Configuration { get; }

        public IApiClient Api { get; }

        public CancellationToken CancellationToken { get; } = CancellationToken.None;

        public IContactService Contacts { get; }

        public IActivityService Activities { get; }

        public IPreferenceService Preferences { get; }

        public IGroupService Groups { get; }

        public ICompanyService Companies { get; }

        public IUserService Users { get; }

        public Task<bool> RefreshServerCache()
        {
            return Contacts.RefreshServerCache(CancellationToken);
        }

        /// <summary>
        /// Gets the token; once connected, loads what the add-in reads (the users first, since the
        /// preference keys carry the current user's id) and hands the API client to the test data
        /// loader. When it cannot connect, the unable-to-connect notice is shown on the UI thread.
        /// </summary>
        public async Task<bool> RefreshTokenAsync(TaskScheduler scheduler, Dispatcher dispatcher)
        {
            _log.BeginMethod(nameof(ActDatabase), nameof(RefreshTokenAsync));
            try
            {
                await Api.AuthorizeAsync(CancellationToken);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, nameof(RefreshTokenAsync));
                await Task.Factory.StartNew(() => ServiceContainer.Notifications.ShowUnableToConnectNotification(),
                    CancellationToken.None, TaskCreationOptions.None, scheduler ?? TaskScheduler.Default);
                return false;
            }

            await Users.LoadUserInfos(Name);
            await Preferences.LoadPreferences();
            await Groups.LoadGroups(CancellationToken);
            await Companies.LoadCompanies();
            await Activities.BuildHistoryTypeCache();
            new ContactTesting(_log).RunMethods(Api);

            _log.EndMethod(nameof(ActDatabase), nameof(RefreshTokenAsync));
            return true;
        }
    }
}
