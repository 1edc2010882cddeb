/*
 * Keeps the user's Act Web API preferences in a dictionary keyed by upper-cased, trimmed name,
 * alongside two history recording settings taken from the primary database's options.
 * LoadPreferences replaces the dictionary and then calls SetRecordingOptions, which refreshes
 * those settings and raises OnPreferencesChanged. SetPreferences sends each change as a PUT when
 * its key is already cached and as a POST otherwise, updates the cache on an OK response, and
 * groups the outcomes by status. Exceptions are logged rather than thrown.
 */
using Act.WebAPI;
using Act.WebAPI.Contracts;
using Act.WebAPI.Repository;
using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public class PreferenceService : IPreferenceService
    {
        /// <summary>
        /// After a load, keys are upper-cased and trimmed, while SetPreferences looks up the
        /// caller's key unchanged; only keys already in that form match an existing entry, and
        /// others are posted as new.
        /// </summary>
        public Dictionary<string, Act.WebAPI.Contracts.Preference> Preferences { get; private set; } = new Dictionary<string, Preference>();
        public event EventHandler<PreferenceChangedEventArgs> OnPreferencesChanged;

        private void PreferenceChanged(string key, string value)
        {
            OnPreferencesChanged?.Invoke(this, new PreferenceChangedEventArgs { PreferenceKey = key, Value = value });
        }



        private ILogSupport _logSupport;
        private IApiClient _apiClient;

        /// <summary>
        /// Backing fields for IsHistoryPrivate and HistoryRecordOption; SetRecordingOptions
        /// overwrites whatever the setters stored.
        /// </summary>
        private bool _isPrivate;
        private int _sendOptions;

        public int HistoryRecordOption
        {
            get { return _sendOptions; }
            set { _sendOptions = value; }
        }

        public bool IsHistoryPrivate
        {
            get { return _isPrivate; }
            set { _isPrivate = value; }
        }

        private const string TypeName = "PreferenceService";

        public PreferenceService(IApiClient client, ILogSupport logSupport)
        {
            _logSupport = logSupport;
            _apiClient = client;
        }


        /// <summary>
        /// Load the preferences from the Web API
        /// </summary>
        /// <returns></returns>
        public async Task<bool> LoadPreferences()
        {
            bool success = false;

            _logSupport.BeginMethod(TypeName, "LoadPreferences");

            try
            {
                // ConfigureAwait(false) lets the rest of the method, including the
                // OnPreferencesChanged handlers raised through SetRecordingOptions, run away from
                // the caller's synchronization context, such as a UI thread.
                ApiResponse<ICollection<Preference>> response = await _apiClient.PreferencesGetAsync(null).ConfigureAwait(false);
                // ToDictionary throws if two names normalize alike, e.g. "Mail" and " mail",
                // before Preferences is assigned, so the old dictionary stays and false is
                // returned.
                Preferences = response.Result.ToDictionary(p => p.Name.ToUpper().Trim(), p => p);
                success = true;
                // success is already true here, so an exception from SetRecordingOptions is logged
                // but the method still returns true.
                SetRecordingOptions();
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "LoadPreferences");
            }

            _logSupport.EndMethod(TypeName, "LoadPreferences");

            return success;
        }

        public void SetRecordingOptions()
        {
            // Reads PrimaryDatabase rather than ActiveDatabase, so these settings follow the
            // primary database even after another one is activated.
            var opsWrapper = new OptionsWrapper(ServiceContainer.Current.Get<IActDatabaseService>().PrimaryDatabase);
            _isPrivate = opsWrapper.SentHistoryIsPrivate;
            _sendOptions = (int)opsWrapper.SentHistoryType;
            // An empty key and value mark a refresh of the recording settings rather than a change
            // to a single preference.
            PreferenceChanged("", "");
        }

        /// <summary>
        /// Send preference changes.
        /// </summary>
        /// <param name="setPreferences"></param>
        /// <returns>Dictionary where the key is the status returned (ADDED, FAILED, etc), the value is the list of preferences.</returns>
        public async Task<Dictionary<String, SystemPreferenceList>> SetPreferences(SystemPreferenceList setPreferences)
        {
            _logSupport.BeginMethod(TypeName, "SetPreferences");

            var changeSummary = new Dictionary<String, SystemPreferenceList>();

            // An exception from any call ends the loop; later preferences are not sent, and the
            // summary holds only the earlier outcomes.
            try
            {
                _logSupport.LogDebug($"({string.Join(", ", setPreferences.Select(np => np.Key))}");

                // for each setPreference
                foreach (SystemPreference chgPreference in setPreferences)
                {
                    Preference preference;

                    // A key repeated in one batch is posted on its first pass and, if that
                    // succeeds, cached under that key, so its second pass is sent as a PUT.
                    if (Preferences.TryGetValue(chgPreference.Key, out preference))
                    {
                        // existing preference - updated; the old value comes back if the server refuses
                        object oldValue = preference.Value;
                        // The cached object is changed in place before the PUT, so the dictionary
                        // shows the new value while the request is outstanding.
                        preference.Value = chgPreference.Value;

                        _logSupport.LogDebug($"PreferencesPutAsync({preference.Name} [{preference.Value}])");

                        ApiResponse<Preference> response = await _apiClient.PreferencesPutAsync(preference.Id, preference).ConfigureAwait(false);

                        // Only 200 OK counts as success; any other status, such as 204, is
                        // recorded as FAILED and the old value is restored.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {

                            _logSupport.LogDebug($"preferencesResponse.StatusCode {response.StatusCode} - Id {response.Result.Id}");

                            AddToChangeSummary(changeSummary, "EDITED", chgPreference);
                            // Stored under the key it was found by.
                            Preferences[chgPreference.Key] = preference;
                        }
                        else
                        {
                            _logSupport.LogDebug($"preferencesResponse.StatusCode {response.StatusCode}");

                            preference.Value = oldValue;
                            AddToChangeSummary(changeSummary, "FAILED", chgPreference);
                        }
                    }
                    else
                    {
                        _logSupport.LogDebug($"Preference {chgPreference.Key} NOT found - adding");

                        // new preference - added
                        preference = new Preference
                        {
                            Name = chgPreference.Key,
                            Value = chgPreference.Value,
                        };

                        _logSupport.LogDebug($"PreferencesPostAsync({preference.Name}/{preference.Value})");

                        ApiResponse<Preference> response = await _apiClient.PreferencesPostAsync(preference).ConfigureAwait(false);

                        // As with the PUT, only 200 OK records ADDED and caches the preference
                        // under the caller's key.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            _logSupport.LogDebug($"preferencesResponse.StatusCode {response.StatusCode} - Id {response.Result.Id}");

                            AddToChangeSummary(changeSummary, "ADDED", chgPreference);

                            Preferences.Add(preference.Name, preference);
                        }
                        else
                        {
                            _logSupport.LogDebug($"preferencesResponse.StatusCode {response.StatusCode}");

                            AddToChangeSummary(changeSummary, "FAILED", chgPreference);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "SetPreferences");
            }
            _logSupport.EndMethod(TypeName, "SetPreferences");

            // Holds only the categories that occurred, keyed EDITED, ADDED or FAILED; empty when
            // setPreferences is empty or the first call throws.
            return changeSummary;
        }

        private void AddToChangeSummary(Dictionary<string, SystemPreferenceList> changeSummary, string statusMessage,
            SystemPreference systemPreference)
        {
            _logSupport.BeginMethod(TypeName, "AddToChangeSummary");
            _logSupport.LogDebug($"category {statusMessage} preference {systemPreference.Key}/{systemPreference.Value}");

            SystemPreferenceList list;
            // The first preference with a given status creates its list; later ones are appended.
            if (changeSummary.TryGetValue(statusMessage, out list))
            {
                _logSupport.LogDebug($"category {statusMessage} exists adding preference {systemPreference.Key}/{systemPreference.Value} to list");
                list.Add(systemPreference);
            }
            else
            {
                _logSupport.LogDebug($"adding category {statusMessage} and creating list with preference {systemPreference.Key}/{systemPreference.Value}");
                changeSummary.Add(statusMessage, new SystemPreferenceList { systemPreference });
            }

            _logSupport.EndMethod(TypeName, "AddToChangeSummary");
        }
    }
}
