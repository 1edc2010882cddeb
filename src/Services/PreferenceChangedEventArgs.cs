/*
 * Carries the key and value of a preference change; both are empty for a general refresh.
 */
using System;

namespace ActOutlookAddIn.Services
{
    public class PreferenceChangedEventArgs : EventArgs
    {
        public string PreferenceKey { get; set; }

        public string Value { get; set; }
    }
}
