using System.Collections.Generic;

namespace ActOutlookAddIn.Dialogs
{
	public class SystemPreference
	{
		public string Key { get; set; }
		public string Value { get; set; }

		public SystemPreference(string key, string value)
		{
			Key = key;
			Value = value;
		}
	}

	// helper class for finer grained and more readable save functionality
	public class SystemPreferenceList : List<SystemPreference>
	{
		// generic methods means I don't have to write 3 separate methods
		// for basic types (bool, string, num)
		public void AddIfChanged<T>(string key, T newValue, T oldValue)
		{
			// Adds only a changed value, stored as its ToString form, e.g. true becomes "True". A
			// null newValue throws.
			if (!newValue.Equals(oldValue))
				Add(new SystemPreference(key, newValue.ToString()));
		}
	}
}
