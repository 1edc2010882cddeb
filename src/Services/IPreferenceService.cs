/*
 * Contract for Act preferences: a keyed dictionary filled by LoadPreferences, SetPreferences
 * returning preferences grouped by category key, history recording settings, SetRecordingOptions
 * and a preferences-changed event.
 */
using Act.WebAPI.Contracts;
using ActOutlookAddIn.Dialogs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ActOutlookAddIn.Services
{
    public interface IPreferenceService
    {
        Dictionary<string, Preference> Preferences { get; }

        Task<bool> LoadPreferences();
        Task<Dictionary<string, SystemPreferenceList>> SetPreferences(SystemPreferenceList preferences);

        int HistoryRecordOption { get; set; }
        bool IsHistoryPrivate { get; set; }

        void SetRecordingOptions();

        event EventHandler<PreferenceChangedEventArgs> OnPreferencesChanged;
    }
}
