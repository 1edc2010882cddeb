using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.Services;
using Act.WebAPI;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Windows.Input;

namespace ActOutlookAddIn.Commands
{
    /// <summary>
    /// Shows the address book; with no inline reply open, the To/CC/BCC selectors are hidden.
    /// </summary>
    public class ShowAddressbookCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Explorer explorer = OutlookApplication.ActiveExplorer;
            // Only an inline reply in the reading pane is picked up; a mail open in its own window
            // gives null here.
            MailItem mailItem = explorer.ActiveInlineResponse as MailItem;

            var services = ServiceContainer.Current;
            var log = services.Get<ILogSupport>();

            var abvm = new ActAddressBookViewModel(mailItem);

            if( mailItem == null)
                abvm.HideSelectors();

            var abd = new ActAddressBook(abvm);
            abd.ShowDialog();

            // Released only after the modal dialog is closed, since the view model holds the mail
            // while it is shown; the view model releases it unless OK already did.
            abvm.Dispose();
        }
    }
}
