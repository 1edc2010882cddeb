using System;
using System.Collections.Generic;
using System.Globalization;

namespace ActOutlookAddIn.Dialogs
{
	public class TimeItem
	{
		public string DisplayName { get; set; }
		public string Name {get; set;}

		public override string ToString()
		{
			return DisplayName;
		}

		/// <summary>
		/// array of times to be shown in the time control dropdowns
		/// replaced here because there was a culture bug with the date.ToString inside the resx file
		/// </summary>
		public static List<TimeItem> GetTimes()
		{
			// The short time pattern of the UI culture gives labels such as "1:15 PM" or "13:15".
			CultureInfo cultureInfo = CultureInfo.CurrentUICulture;
			// One GUID is shared by every item of a call, so Names differ between calls.
			string guid = Guid.NewGuid().ToString();

			List<TimeItem> timeItems = new List<TimeItem>();
			DateTime startTime = new DateTime(2025, 1, 15, 0, 0, 0);
			DateTime endTime = new DateTime(2025, 1, 16, 0, 0, 0);
			string displayName = string.Empty;
			// Gives 96 items, one every 15 minutes from midnight. The fixed day only anchors the
			// loop.
			while (startTime < endTime)
			{
				displayName = startTime.ToString(cultureInfo.DateTimeFormat.ShortTimePattern, cultureInfo);
				timeItems.Add(new TimeItem
				{ 
					DisplayName = displayName,
					Name = guid + "_" + displayName.Replace(' ', '_').Replace(':', '_')
				});

				startTime = startTime.AddMinutes(15);
			}

			return timeItems;
		}
	}
}
