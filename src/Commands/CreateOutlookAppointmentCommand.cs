/*
 * Opens a new Outlook appointment prefilled from a CreateActivityViewModel whose
 * CreateOutlookAppointmentItem flag is set. Subject, all-day flag and start are copied, and
 * invitees become required attendees. The form is then displayed before the COM reference is
 * released.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Microsoft.Office.Interop.Outlook;
using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.Services;
using ActOutlookAddIn.Properties;
using Act.WebAPI;
using Task = System.Threading.Tasks.Task;

namespace ActOutlookAddIn.Commands
{
    public class CreateOutlookAppointmentCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            CreateActivityViewModel vm = parameter as CreateActivityViewModel;

            if (vm != null && vm.CreateOutlookAppointmentItem) return true;

            return false;
        }

        public void Execute(object parameter)
        {
            CreateActivityViewModel model = parameter as CreateActivityViewModel;
            if (model == null) return;

            var appItem = OutlookApplication.m_Application.CreateItem(OlItemType.olAppointmentItem) as Microsoft.Office.Interop.Outlook.AppointmentItem;
            if (appItem == null) return;

            appItem.Subject = model.Regarding;
            appItem.AllDayEvent = model.AllDay;
            // A null StartDateTime becomes default(DateTime), the minimum date value.
            appItem.Start = model.StartDateTime.GetValueOrDefault();

            // Attendees are set only when ActivityFamily has entries, though the addresses come
            // from Invitees.
            if (model.ActivityFamily.Count > 0)
            {
                string currentEmail = OutlookApplication.GetCurrentOutlookUserEmail().EmailAddress;
                // The current user's address is dropped ignoring case; three invitees, one
                // matching the user, give two addresses joined by a semicolon.
                string requiredAttendees = String.Join(";",
                    model.Invitees
                        .Where(a => String.Compare(a.EmailAddress, currentEmail, StringComparison.OrdinalIgnoreCase) != 0)
                        .Select(a => a.EmailAddress));
                appItem.RequiredAttendees = requiredAttendees;
            }

            appItem.Display();
            Marshal.ReleaseComObject(appItem);
        }
    }
}
