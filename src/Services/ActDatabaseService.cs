/*
 * Holds the Act databases read from registry-backed configuration and tracks which one is in use.
 * Initalize builds one ActDatabase per configured key and flags the one matching the default key
 * as primary. ActiveDatabase returns the activated database or, failing that, the primary.
 * ActivateDatabase selects by name, refreshes the token of a disconnected match using the
 * Scheduler and Dispatcher as they are set at that moment, then raises ActiveDatabaseChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Act.WebAPI;
using Act.WebAPI.Contracts;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using ActOutlookAddIn.Properties;
using System.Security.Principal;

namespace ActOutlookAddIn.Services
{
    public class ActDatabaseService : IActDatabaseService
    {
        private readonly List<ActDatabase> _servers;

        /// <summary>
        /// Set only by ActivateDatabase; an unknown name resets it to null, so ActiveDatabase falls
        /// back to the primary.
        /// </summary>
        private ActDatabase _active;

        public event EventHandler<EventArgs> ActiveDatabaseChanged;

        public System.Windows.Threading.Dispatcher Dispatcher { get; set; }

        public TaskScheduler Scheduler { get; set; }

        /// <summary>
        /// Active Database  - the activated one, otherwise the one marked as primary.
        /// </summary>
        public ActDatabase ActiveDatabase
        {
            get { return _active ?? PrimaryDatabase; }
        }


        public ActDatabaseService()
        {
            _servers = new List<ActDatabase>();
        }

        /// <summary>
        /// The configured database marked as primary.
        /// </summary>
        public ActDatabase PrimaryDatabase
        {
            get
            {
                // Null when no database is flagged, which happens with two or more configured and
                // no key equal to the default.
                return _servers.FirstOrDefault(s => s.IsPrimary);
            }
        }

        /// <summary>
        /// List of Databases configured (that may not be connected - e.g. Bad user / password, missing DB, wrong Web API URL etc.)
        /// </summary>
        public IList<ActDatabase> Databases => _servers.ToList();

        public void Add(ActDatabase actDatabase)
        {
            _servers.Add(actDatabase);
        }

        public async Task<bool> ActivateDatabase(String databaseName)
        {
            // Exact, case-sensitive name match; with duplicate names the first one added wins.
            _active = _servers.FirstOrDefault(d => d.Name == databaseName);
            if (_active != null && _active.Connected == false)
            {
                bool result = await _active.RefreshTokenAsync(Scheduler, Dispatcher);
                _active.Connected = result;

            }
            // Raised, and true returned, even when no name matched or the refresh failed;
            // Connected, not the return value, tells whether the database is usable.
            ActiveDatabaseChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void Initalize()
        {
            // Get a list of all the configured database registry keys.
            var registry_base = "ACT\\\\APFWOutlookAddressBooks";

            string[] key_list = ActDatabaseConfiguration.GetConfiguredDatabases(registry_base);
            string defaultKey = ActDatabaseConfiguration.GetDefaultDb(registry_base);
            foreach (string key in key_list)
            {
                // Key names must parse as integers; a non-numeric one throws and stops the loop,
                // leaving the earlier databases already added.
                var reg = new ActDatabaseConfiguration(registry_base, int.Parse(key));
                ActDatabase db = new ActDatabase(reg);
                if (defaultKey == key)
                    db.IsPrimary = true;
                Add(db);
            }

            // A lone database becomes primary even without a matching default key, so
            // ActiveDatabase has it to fall back on.
            if (_servers.Count == 1 && _servers[0].IsPrimary == false)
                _servers[0].IsPrimary = true;

        }

    }


}
