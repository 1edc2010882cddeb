/*
 * Drives the results dialog, where matched contacts are listed in ExistingContacts and unmatched
 * ones in UnmatchedContacts. For the selected unmatched entry, the user either picks an existing
 * contact from the address book or creates a new one, and a received-email history is then added
 * for that contact through ActDatabase. On success the contact moves to the matched list and the
 * selection clears. Each attempt that reaches AddHistory appends a CreateAction to Actions.
 * Callers set MailData, Actions, Subject, HistoryRecordingOption and IsPrivate before the commands
 * run, and handle GetParentWindow and CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Act.Security.Cryptography;
using Act.WebAPI.Contracts;
using ActOutlookAddIn.Properties;
using ActOutlookAddIn.Services;
using ActOutlookAddIn.WPF;

namespace ActOutlookAddIn.Dialogs
{
    public class AttachResultsDialogViewModel : INotifyPropertyChanged, IDisposable
    {
        public event EventHandler<EventArgs> CloseRequested;
        /// <summary>
        /// Raised before a child dialog opens; a handler fills Parent, which becomes that dialog's
        /// Owner, and it stays null if no handler sets it.
        /// </summary>
        public event EventHandler<GetParentWindowArgs> GetParentWindow;
        public OutlookApplication.MailItemData MailData { get; set; }

        public HistoryEmailRecordingOption HistoryRecordingOption { get; set; }

        public ICommand OkCommand { get; set; }

        public ICommand AttachToNewContactCommand { get; set; }

        public ICommand AttachToDifferentContactCommand { get; set; }


        public BindingList<Contact> ExistingContacts { get; set; }

        public BindingList<Contact> UnmatchedContacts { get; set; }

        private Contact _selectedUnmatched;
        private readonly Act.WebAPI.ILogSupport _log;
        private ActDatabase _database;

        public Contact SelectedUnmatched
        {
            get { return _selectedUnmatched; }
            set
            {
                // Skips notification when the same contact is assigned again, so bindings and
                // command states refresh only on a real change.
                if (_selectedUnmatched == value) return;
                _selectedUnmatched = value;
                OnPropertyChanged(nameof(SelectedUnmatched));
            }
        }

        public bool IsPrivate { get; set; }

        public List<CreateAction> Actions { get; set; }

        public String Subject { get; set; }
        public AttachResultsDialogViewModel(ActDatabase database)
        {
            this._database = database;
            // Both attach commands share one rule: they are enabled only while SelectedUnmatched
            // is non-null.
            this.OkCommand = new CommandBase(this.CanOk, this.DoOk);
            this.AttachToNewContactCommand = new CommandBase(this.CanAttachToNew, this.DoAttachToNew);
            this.AttachToDifferentContactCommand = new CommandBase(this.CanAttachToDiff, this.DoAttachToDiff);
            this.ExistingContacts = new BindingList<Contact>();
            this.UnmatchedContacts = new BindingList<Contact>();
            _log = ServiceContainer.Current.Get<Act.WebAPI.ILogSupport>();
        }

        private async void DoAttachToDiff(object obj)
        {
            var model = new ActAddressBookViewModel
            {
                IsContactPicker = false,
                IsEmailCompose = false,
                IsSearchView = true,
            };
            var dialog = new ActAddressBook(model);
            // Single select, so the first entry of the returned selection is the contact used
            // below.
            dialog.SetSingleSelect();
            GetParentWindowArgs args = new GetParentWindowArgs();
            this.GetParentWindow?.Invoke(this, args);
            dialog.Owner = args.Parent;


            // A false or null dialog result ends the operation with nothing recorded in Actions.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }


            var selectedContact = dialog.GetSelectedContacts();
            if (selectedContact == null)
            {
                return;
            }

            var contact = selectedContact[0];
            var wrapper = new OptionsWrapper(_database);
            var historyContacts = new List<Contact> { contact };
            // Whether attachments are stored follows the admin option read through OptionsWrapper
            // for this database; a null or empty returned id counts as failure.
            var historyid = await _database.Activities.AddHistory(EmailOrigination.Recieved, historyContacts,
                MailData, HistoryRecordingOption, wrapper.AdminAllowEmailAttachments, IsPrivate, false);

            if (!string.IsNullOrEmpty(historyid))
            {
                ExistingContacts.Add(contact);
                // Removes the currently selected unmatched entry, then clears the selection, which
                // disables both attach commands until another entry is chosen.
                UnmatchedContacts.Remove(SelectedUnmatched);
                SelectedUnmatched = null;
                Actions.Add(new CreateAction(CreateStatus.Create, Subject, historyContacts));
            }
            else
            {
                // A failed history write is recorded with status NotCreated for the chosen
                // contact.
                Actions.Add(new CreateAction(CreateStatus.NotCreated,Subject, historyContacts));
            }
        }

        private bool CanAttachToDiff(object arg)
        {
            return this.SelectedUnmatched != null;
        }

        private async void DoAttachToNew(object obj)
        {
            // The new-contact form is seeded from the selected unmatched entry and kept topmost
            // over other windows.
            var dialog = new NewContact(this._selectedUnmatched)
            {
                Topmost = true
            };
            GetParentWindowArgs args = new GetParentWindowArgs();
            this.GetParentWindow?.Invoke(this, args);
            dialog.Owner = args.Parent;
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }


            var contact = dialog.TheContact;
            // The contact is saved first, so the id the database returns is set on it before it is
            // linked to the history.
            contact.Id = await _database.Contacts.AddContact(contact);
            var wrapper = new OptionsWrapper(_database);
            var historyContacts = new List<Contact> { contact };
            var historyid = await _database.Activities.AddHistory(EmailOrigination.Recieved, historyContacts,
                MailData, HistoryRecordingOption, wrapper.AdminAllowEmailAttachments, IsPrivate, false);
            if (!string.IsNullOrEmpty(historyid))
            {
                ExistingContacts.Add(contact);
                UnmatchedContacts.Remove(SelectedUnmatched);
                SelectedUnmatched = null;
                Actions.Add(new CreateAction(CreateStatus.Create, Subject, historyContacts));
            }
            else
            {
                // On this path a failed history write is recorded with status NoMatches, not the
                // NotCreated used by the different-contact path.
                Actions.Add(new CreateAction(CreateStatus.NoMatches, Subject,historyContacts));
            }
        }

        private bool CanAttachToNew(object arg)
        {
            return this.SelectedUnmatched != null;
        }

        private void DoOk(object content)
        {
            // Only raises the event; the window listening to it is what actually closes.
            this.CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private bool CanOk(object content)
        {
            // OK is always enabled.
            return true;
        }



        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Disposing the view model also disposes MailData, so that mail data must not be used
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)this.MailData)?.Dispose();
        }
    }
    /// <summary>
    /// Carries the window answer from GetParentWindow handlers back to the view model that raised
    /// the event.
    /// </summary>
    public class GetParentWindowArgs : EventArgs
    {
        public System.Windows.Window Parent { get; set; }
    }
}
