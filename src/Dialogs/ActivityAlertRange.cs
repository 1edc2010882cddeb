/*
 * Describes one reminder lead-time choice: a key, a display label read from resources, and the
 * lead time in minutes. ToString returns the label so list controls show it.
 */
using System.Collections.Generic;

namespace ActOutlookAddIn.Dialogs
{
    public class ActivityAlertRange
    {
        public int Minutes { get; set; }

        public string DisplayText { get; set; }

        public string Key { get; set; }
        
        /// <summary>
        /// Stores the three values as given, without checks.
        /// </summary>
        public ActivityAlertRange(string key, string displayText, int minutes)
        {
            Key = key;
            DisplayText = displayText;
            Minutes = minutes;
        }

        public override string ToString()
        {
            return DisplayText;
        }

        /// <summary>
        /// Builds the fixed list of choices in ascending order, from none at 0 minutes to 30 days;
        /// the day values are whole days in minutes, so 1 day is 1440, 5 days 7200 and 30 days
        /// 43200.
        /// </summary>
        public static List<ActivityAlertRange> GetDefaultRanges()
        {
            var list = new List<ActivityAlertRange>();
            list.Add(new ActivityAlertRange("NoneItem", Properties.Resources.CreateActivity_NoneItem, 0));
            list.Add(new ActivityAlertRange("_5MinutesItem", Properties.Resources.CreateActivity_5MinutesItem, 5));
            list.Add(new ActivityAlertRange("_10MinutesItem", Properties.Resources.CreateActivity_10MinutesItem, 10));
            list.Add(new ActivityAlertRange("_15MinutesItem", Properties.Resources.CreateActivity_15MinutesItem, 15));
            list.Add(new ActivityAlertRange("_30MinutesItem", Properties.Resources.CreateActivity_30MinutesItem, 30));
            list.Add(new ActivityAlertRange("_45MinutesItem", Properties.Resources.CreateActivity_45MinutesItem, 45));
            list.Add(new ActivityAlertRange("_1HourItem", Properties.Resources.CreateActivity_1HourItem, 60));
            list.Add(new ActivityAlertRange("_2HourItem", Properties.Resources.CreateActivity_2HourItem, 120));
            list.Add(new ActivityAlertRange("_3HourItem", Properties.Resources.CreateActivity_3HourItem, 180));
            list.Add(new ActivityAlertRange("_8HourItem", Properties.Resources.CreateActivity_8HourItem, 480));
            list.Add(new ActivityAlertRange("_1DayItem", Properties.Resources.CreateActivity_1DayItem, 1440));
            list.Add(new ActivityAlertRange("_5DaysItem", Properties.Resources.CreateActivity_5DaysItem, 7200));
            list.Add(new ActivityAlertRange("_30daysItem", Properties.Resources.CreateActivity_30daysItem, 43200));
            return list;
        }
    }
}
