/*
 * Stateless extension methods that work only on their arguments. They copy a
 * CreateActivityViewModel into an ActivityOccurrence and resolve an SMTP address for an Outlook
 * AddressEntry. They also shorten strings and string lists with a marker of what was cut, and
 * check that a selection holds only mail items.
 */
using Act.WebAPI;
using Act.WebAPI.Contracts;
using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.Properties;
using ActOutlookAddIn.Services;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Ribbon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using InteropOutlook = Microsoft.Office.Interop.Outlook;
using OfficeInterops = Microsoft.Office.Interop.Outlook;

namespace ActOutlookAddIn.Commands
{
    public static class Extensions
    {
        private const string SmtpPropperty = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <summary>
        /// A null occurrence is left untouched; vm must be non-null. The alarm is on exactly when
        /// AlarmMinutes is nonzero, both cleared flags are reset, and a missing priority becomes
        /// Medium.
        /// </summary>
        public static void InitializeFromVm(this ActivityOccurrence occurance, CreateActivityViewModel vm)
        {
            if (occurance == null) return;

            occurance.ActivityTypeId = vm.SelectedType?.Id;
            occurance.ActivityTypeName = vm.SelectedType?.Name;
            occurance.Contacts = vm.ActivityFamily;
            occurance.Details = vm.Details;
            occurance.EndTime = vm.EndDateTime;       // scheduled completion
            occurance.IsPrivate = vm.IsPrivate;      
            occurance.IsTimeless = vm.AllDay;
            occurance.IsAlarmed = vm.AlarmMinutes != 0;
            occurance.LeadMinutes = vm.AlarmMinutes;
            occurance.Subject = vm.Regarding;
            occurance.Location = vm.Location;
            occurance.StartTime = vm.StartDateTime;   // scheduled starting
            occurance.IsAlarmCleared = false;
            occurance.IsCleared = false;
            occurance.ActivityPriorityName = vm.SelectedPriority != null ? vm.SelectedPriority.Name : "Medium";
        }

        /// <summary>
        /// Tries, in order, the Exchange user's PrimarySmtpAddress for Exchange entries, the MAPI
        /// property named by SmtpPropperty, then Address. A failing or empty step falls through; a
        /// null entry gives an empty string.
        /// </summary>
        public static string GetEmailAddress(this OfficeInterops.AddressEntry sender)
        {
            if (sender == null) return String.Empty;

            string result = "";
            if (sender.AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry ||
                    sender.AddressEntryUserType == OlAddressEntryUserType.olExchangeRemoteUserAddressEntry)
            {
                try
                {
                    OfficeInterops.ExchangeUser exchUser = sender.GetExchangeUser();
                    if (exchUser != null)
                    {
                        // Returned as is, even when empty.
                        return exchUser.PrimarySmtpAddress;
                    }
                }
                catch
                {
                    result = "";
                }
            }
            if (!String.IsNullOrEmpty(result))
                return result;
            else
            {
                try
                {
                    result = sender.PropertyAccessor.GetProperty(SmtpPropperty) as string;
                }
                catch
                {

                }
                if (String.IsNullOrEmpty(result))
                {
                    result = sender.Address;
                }
                return result;
            }
        }

        /// <summary>
        /// Strings longer than length are cut, trimmed at the end and given "..."; "Hello world of
        /// code" (19 chars) with 15 gives "Hello world of...". s must not be null.
        /// </summary>
        public static string TruncateString(this string s, int length = 15)
        {
            return length < s.Length ? $"{s.Substring(0, length).TrimEnd()}..." : s;
        }

        /// <summary>
        /// Returns a new list: 13 entries with length 10 give the first 10 plus "&lt;3 more&gt;",
        /// 11 in all.
        /// </summary>
        public static List<string> TruncateList(this List<string> l, int length = 10)
        {
            bool truncated = length < l.Count;
            int more = l.Count - length;
            l = l.Take(length).ToList();
            if (truncated)
            {
                l.Add($"<{more} more>");
            }
            return l;
        }

        /// <summary>
        /// False for an empty selection or when any item, read from 1 to Count because Outlook
        /// indexes from 1, is not a MailItem.
        /// </summary>
        public static bool EnsureMailItems(this OfficeInterops.Selection selection)
        {
            if (selection.Count == 0)
            {
                return false;
            }
            bool result = true;
            for (int i = 1; i < selection.Count + 1; i++)
            {
                MailItem item = selection[i] as MailItem;
                if (item == null)
                {
                    result = false;
                }
            }
            return result;
        }
    }
}
