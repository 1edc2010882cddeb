/*
 * Drives an address-book dialog that searches the active database's contacts through its web API,
 * pages through the results or lists a group's members, and collects picks. Picks become
 * semicolon-joined To, CC and BCC strings for a mail item, or a Selected list. The constructor
 * used sets the mode: the object overload reads a mail item's existing recipients, and the
 * contact-list overload fills Selected from email addresses. Bound commands route to the search,
 * paging and add/remove methods. Background changes to bound collections go through the dispatcher
 * captured at construction. DoOk writes the picks back to the Outlook item and releases it, and
 * Dispose releases it if DoOk never ran.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Input;
using ActOutlookAddIn.Annotations;
using ActOutlookAddIn.Services;
using ActOutlookAddIn.WPF;
using Microsoft.Office.Interop.Outlook;
using Act.WebAPI;
using Act.WebAPI.Contracts;
using WebAPI = Act.WebAPI;
using Action = System.Action;
using Exception = System.Exception;

namespace ActOutlookAddIn.Dialogs
{
    /// <summary>
    /// Raises PropertyChanged for bound state and holds one Outlook COM item reference, released in
    /// DoOk or Dispose.
    /// </summary>
    public class ActAddressBookViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Property Declarations
        private readonly ILogSupport _logSupport;
        private string _searchValue;

        /// <summary>
        /// Outlook COM item the dialog was opened for, or null; DoOk or Dispose releases and clears
        /// it.
        /// </summary>
        private object _item;
        private string _toAddresses;
        private string _ccAddresses;
        private string _bccAddresses;
        /// <summary>
        /// Chooses which field the search text is matched against; Group switches to browsing group
        /// members instead.
        /// </summary>
        private SearchBy _fieldSearchBy;

        /// <summary>
        /// One-based page number that ExecuteSearchInternal uses to compute Skip; the paging
        /// methods change it directly, so only the CurrentPage setter clamps it.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Rows per page, sent as Top; with 100, page 3 skips 200 contacts.
        /// </summary>
        private int _pageSize = 100;
        /// <summary>
        /// Read by CanMoveNext; nothing in this class reassigns it.
        /// </summary>
        private readonly bool _canMoveNext = true;


        private WebAPI.Contracts.Contact _selectedContact;
        private bool _isEmailCompose;
        private bool _applyEmailAddressFilter;
        private bool _isContactPicker;

        private ViewMode _mode;
        private GroupItem _selectedGroup;
        private bool _isGroupView;
        /// <summary>
        /// Set by LoadGroups so that later switches into group view don't fetch the groups again.
        /// </summary>
        private bool _groupsSearched;
        /// <summary>
        /// Dispatcher of the thread that built the view model, used to change bound collections
        /// from background work.
        /// </summary>
        private Dispatcher _UIDispatcher;
        private bool _isSearchView;
        private int _pageCount;
        private WebAPI.Contracts.Contact _selectedRemoveContact;
        /// <summary>
        /// Database whose web API serves the paged contact search, taken once at construction.
        /// </summary>
        private ActDatabase _activeContainer;

        public BindingList<GroupItem> Groups { get; set; }

        public bool IsGroupView
        {
            get { return _isGroupView; }
            set
            {
                if (_isGroupView == value) return;
                _isGroupView = value;
                // The first switch into group view loads groups on a background task, and
                // LoadGroups marshals the additions back to the UI thread.
                if (_isGroupView && !_groupsSearched) Task.Run(LoadGroups);
                // Resets the page field directly, without a CurrentPage notification.
                if (IsGroupView)
                    _currentPage = 0;
                OnPropertyChanged();
                // Makes WPF re-evaluate the commands' CanExecute after the view changes.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool IsSearchView
        {
            get { return _isSearchView; }
            set
            {
                if (_isSearchView == value) return;
                _isSearchView = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Copies the active database's groups into Groups as name and id items; the flag is set
        /// before the copy, so a later switch into group view skips the load.
        /// </summary>
        private async Task LoadGroups()
        {
            var groupService = ServiceContainer.Current.Get<IActDatabaseService>().ActiveDatabase.Groups;
            _groupsSearched = true;
            // Groups is bound to the view, so it is changed only on the UI thread; Invoke waits
            // until every item is added.
            _UIDispatcher.Invoke(() =>
            {
                foreach (var c in groupService.Groups)
                {
                    Groups.Add(new GroupItem() {Name = c.Name, Id = c.Id});
                }
            });
        }

        public GroupItem SelectedGroup
        {
            get { return _selectedGroup; }
            set
            {
                if (_selectedGroup == value) return;
                _selectedGroup = value;
                // Only group search mode loads members; setting the selection to null, as
                // FieldSearchBy does, loads nothing.
                if (_selectedGroup != null && FieldSearchBy == SearchBy.Group)
                {
                    // SetGroup runs on the UI thread because it replaces the bound Contacts list.
                    _UIDispatcher.InvokeAsync(() => SetGroup(_selectedGroup.Id));
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Replaces Contacts with the given group's members, fetched from the active database's
        /// group service; the list is cleared only after the fetch returns, so the old rows stay
        /// shown meanwhile.
        /// </summary>
        private async Task SetGroup(string groupId)
        {
            var groups = ServiceContainer.Current.Get<IActDatabaseService>().ActiveDatabase.Groups;
            var result = await groups.ContactsGetAsync(groupId);
            Contacts.Clear();
            foreach (var item in result)
            {
                Contacts.Add(item);
            }
        }

        private ViewMode Mode
        {
            get { return _mode; }
            set
            {
                if (_mode == value) return;
                _mode = value;

                // Exactly one of the two flags is true in these two modes; HideSelectors can clear
                // both without changing Mode.
                IsContactPicker = _mode == ViewMode.ContactPicker;
                IsEmailCompose = _mode == ViewMode.EmailCompose;


                OnPropertyChanged();
            }
        }

        public WebAPI.Contracts.Contact SelectedContact
        {
            get { return _selectedContact; }
            set
            {
                if (_selectedContact == value) return;
                _selectedContact = value;
                OnPropertyChanged();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public WebAPI.Contracts.Contact SelectedRemoveContact
        {
            get { return _selectedRemoveContact; }
            set
            {
                if (_selectedRemoveContact == value) return;
                _selectedRemoveContact = value;
                OnPropertyChanged();
                // CanRemoveContact depends on this value, so the remove command is re-queried
                // whenever it changes.
                CommandManager.InvalidateRequerySuggested();
            }
        }
        
        /// <summary>
        /// Current page of search results or group members shown in the results list.
        /// </summary>
        public BindingList<WebAPI.Contracts.Contact> Contacts { get; set; }
        /// <summary>
        /// Contacts picked in contact-picker mode; DoOk adds them to an appointment.
        /// </summary>
        public BindingList<WebAPI.Contracts.Contact> Selected { get; set; }

        public SearchBy FieldSearchBy
        {
            get { return _fieldSearchBy; }
            set
            {
                if (_fieldSearchBy == value) return;
                // Group mode and the search modes share Contacts, so moving into or out of Group
                // clears the results, the search text and the chosen group; switching between two
                // search fields keeps them.
                if (value == SearchBy.Group || _fieldSearchBy == SearchBy.Group)
                {
                    Contacts.Clear();
                    SearchValue = string.Empty;
                    SelectedGroup = null;
                }



                _fieldSearchBy = value;
                // Setting IsGroupView may start the group load; IsSearchView is kept as its
                // inverse.
                IsGroupView = _fieldSearchBy == SearchBy.Group;
                IsSearchView = !IsGroupView;
                OnPropertyChanged();
            }
        }

        public string ToAddresses
        {
            get { return _toAddresses; }
            set
            {
                if (_toAddresses == value) return;
                _toAddresses = value;
                OnPropertyChanged();
            }
        }

        public string CcAddresses
        {
            get { return _ccAddresses; }
            set
            {
                if (_ccAddresses == value) return;
                _ccAddresses = value;
                OnPropertyChanged();
            }
        }

        public string BccAddresses
        {
            get { return _bccAddresses; }
            set
            {
                if (_bccAddresses == value) return;
                _bccAddresses = value;
                OnPropertyChanged();
            }
        }

        public ICommand DoSearch { get; set; }
        public ICommand AddSelectedToItems { get; set; }
        public ICommand AddSelectedCcItems { get; set; }
        public ICommand AddSelectedBccItems { get; set; }

        public ICommand ClearToCommand { get; set; }
        public ICommand ClearCcCommand { get; set; }
        public ICommand ClearBccCommand { get; set; }
        public ICommand OKCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand AddSelectedContactCommand { get; set; }
        public ICommand RemoveSelectedContactCommand { get; set; }
        public ICommand MovePreviousCommand { get; set; }
        public ICommand MoveNextCommand { get; set; }
        /// <summary>
        /// Clamps assigned pages: 0 becomes 1, a value below PageCount is kept, and anything else
        /// becomes PageCount, or 1 when PageCount is 0. With PageCount 3, assigning 2 keeps 2 and
        /// assigning 5 gives 3.
        /// </summary>
        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                if (value == _currentPage) return;
                if (value == 0)
                {
                    _currentPage = 1;
                }
                else if (value < PageCount) _currentPage = value;
                else _currentPage = Math.Max(PageCount, 1);
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Enabled for any page above 0; MovePrevious itself does nothing on page 1.
        /// </summary>
        private bool CanMovePrevious(object context)
        {
            return _currentPage > 0;
        }

        /// <summary>
        /// Steps back one page and reruns the search, bypassing the CurrentPage clamp, then
        /// notifies the view; it is also called from ExecuteSearchInternal.
        /// </summary>
        private async void MovePrevious(object context)
        {
            if (_currentPage > 1)
            {
                _currentPage--;
                await ExecuteSearchInternal();
                CommandManager.InvalidateRequerySuggested();
                OnPropertyChanged(nameof(CurrentPage));
            }
        }

        /// <summary>
        /// Returns the readonly field, initialised to true, so the next-page command stays enabled.
        /// </summary>
        public bool CanMoveNext(object context)
        {
            return _canMoveNext;
        }

        /// <summary>
        /// Advances the page field without the setter's clamp and searches; if that page comes back
        /// empty, ExecuteSearchInternal steps back through MovePrevious.
        /// </summary>
        public async void MoveNext(object context)
        {
            _currentPage++;
            await ExecuteSearchInternal();
            CommandManager.InvalidateRequerySuggested();
            OnPropertyChanged(nameof(CurrentPage));
        }

        public bool CanOk(object context)
        {
            return true;
        }

        /// <summary>
        /// Writes the picks back to the Outlook item: a mail item gets its To, CC and BCC strings
        /// assigned whole, while an appointment only gains Selected contacts it doesn't already
        /// have.
        /// </summary>
        public void DoOk(object context)
        {
            if (_item != null)
            {
                if (_item is MailItem)
                {
                    var item = _item as MailItem;
                    item.To = _toAddresses;
                    item.CC = _ccAddresses;
                    item.BCC = _bccAddresses;
                }
                else if (_item is Microsoft.Office.Interop.Outlook.AppointmentItem)
                {
                    if (Selected != null && Selected.Count > 0)
                    {
                        var item = _item as Microsoft.Office.Interop.Outlook.AppointmentItem;
                        // With no recipients yet, every selected address is added without
                        // comparison.
                        if (item.Recipients.Count == 0)
                        {
                            foreach (var contact in Selected)
                            {
                                item.Recipients.Add(contact.EmailAddress);
                            }
                        }
                        else
                        {
                            foreach (var contact in Selected)
                            {
                                var found = false;
                                // Outlook collections are indexed from 1; a selected address
                                // counts as present when it equals a recipient's address or
                                // display name, ignoring case.
                                for (int i = 1; i <= item.Recipients.Count; i++)
                                {
                                    var recp = item.Recipients[i];
                                    if (string.Compare(recp.Address, contact.EmailAddress,
                                            StringComparison.OrdinalIgnoreCase) == 0 ||
                                        string.Compare(recp.Name, contact.EmailAddress,
                                            StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        found = true;
                                        // Each recipient fetched by index is its own COM reference
                                        // and is released after the comparison, on both the match
                                        // and the no-match path.
                                        Marshal.ReleaseComObject(recp);
                                        break;
                                    }

                                    Marshal.ReleaseComObject(recp);
                                }

                                if (!found)
                                {
                                    item.Recipients.Add(contact.EmailAddress);
                                }
                            }
                        }

                    }
                }
            }

            // The dialog stops using the COM item here, whatever its type, and Dispose has nothing
            // left to release.
            if (_item != null) Marshal.ReleaseComObject(_item);
            _item = null;
            // The owner closes the dialog through this callback; when it is null nothing happens.
            CloseRequestCallback?.Invoke();
        }

        /// <summary>
        /// Joins two semicolon lists with the selected entries first, then any existing entries not
        /// already present by exact, case-sensitive match: "a;b" and "b;c" give "a;b;c", and two
        /// empty inputs give an empty string.
        /// </summary>
        private string MergeAddresses(string selectedAddresses, string mailItemAddresses)
        {
            var emails = new List<string>();
            if (!string.IsNullOrEmpty(selectedAddresses))
                emails.AddRange(selectedAddresses.Split(';'));

            if (string.IsNullOrEmpty(mailItemAddresses)) return string.Join(";", emails);

            var existing = mailItemAddresses.Split(';');
            foreach (var email in existing)
                if (!emails.Contains(email)) emails.Add(email);

            return string.Join(";", emails);
        }

        public bool CanCancel(object cancel)
        {
            return true;
        }

        public void DoCancel(object context)
        {
            // Cancel only signals the owner; the Outlook item is left for Dispose to release.
            CancelRequestCallback?.Invoke();
        }

        /// <summary>
        /// Supplies the contacts currently highlighted in the results list; the add commands invoke
        /// it without a null check, so it must be set before they run.
        /// </summary>
        public Func<List<WebAPI.Contracts.Contact>> GetSelectedItemsCallback { get; set; }

        public string SearchValue
        {
            get { return _searchValue; }
            set
            {
                if (value == _searchValue) return;
                _searchValue = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set by the hosting window to react to cancel and close requests.
        /// </summary>
        public Action CancelRequestCallback { get; set; }
        public Action CloseRequestCallback { get; set; }

        /// <summary>
        /// Wires each bound command to its CanExecute and Execute pair; the search command is
        /// asynchronous so its Task can be awaited.
        /// </summary>
        private void ConfigureCommands()
        {
            DoSearch = new CommandBaseAsync(CanDoSearch, ExecuteSearch);
            AddSelectedToItems = new CommandBase(CanAddToAddress, AddToAddress);
            AddSelectedCcItems = new CommandBase(CanAddCcAddress, AddCcAddress);
            AddSelectedBccItems = new CommandBase(CanAddBccAddress, AddBccAddress);
            ClearToCommand = new CommandBase(c => true, (c) => ToAddresses = string.Empty);
            ClearCcCommand = new CommandBase(c => true, (c) => CcAddresses = string.Empty);
            ClearBccCommand = new CommandBase(c => true, (c) => BccAddresses = string.Empty);
            OKCommand = new CommandBase(CanOk, DoOk);
            CancelCommand = new CommandBase(CanCancel, DoCancel);
            AddSelectedContactCommand = new CommandBase(CanAddSelectedContact, DoAddSelectedContact);
            RemoveSelectedContactCommand = new CommandBase(CanRemoveContact, DoRemoveContact);
            MovePreviousCommand = new CommandBase(CanMovePrevious, MovePrevious);
            MoveNextCommand = new CommandBase(CanMoveNext, MoveNext);

        }

        #endregion

        /// <summary>
        /// Captures the current dispatcher and the active database at this moment, so it has to run
        /// on the UI thread; starts in contact-picker mode without the email filter.
        /// </summary>
        public ActAddressBookViewModel()
        {
            IsSearchView = true;
            Groups = new BindingList<GroupItem>();
            ConfigureCommands();
            _UIDispatcher = Dispatcher.CurrentDispatcher;
            _activeContainer = ServiceContainer.Current.Get<IActDatabaseService>().ActiveDatabase;
            this._logSupport = ServiceContainer.Current.Get<ILogSupport>();
            Contacts = new BindingList<WebAPI.Contracts.Contact>();
            Selected = new BindingList<WebAPI.Contracts.Contact>();
            Mode = ViewMode.ContactPicker;
            ApplyEmailAddressFilter = false;
        }

        /// <summary>
        /// Prefills Selected by looking up each address in the list; a null or empty list leaves it
        /// empty.
        /// </summary>
        public ActAddressBookViewModel(ContactEmailList contacts) : this()
        {
            if (contacts == null || contacts.Count == 0) return;
            AddExistingContacts(contacts.ToArray());
        }

        /// <summary>
        /// Used for an Outlook item: results are limited to contacts with an email address, and
        /// fresh Contacts and Selected lists replace those made by the default constructor.
        /// </summary>
        public ActAddressBookViewModel(object item) : this()
        {
            ApplyEmailAddressFilter = true;
            Contacts = new BindingList<WebAPI.Contracts.Contact>();
            Selected = new BindingList<WebAPI.Contracts.Contact>();
            Mode = ViewMode.ContactPicker;
            if (item != null)
            {
                _item = item;

                // Only a mail item switches to email-compose mode and seeds the address strings;
                // other items stay in picker mode and are handled by DoOk.
                if (_item is MailItem)
                {
                    Mode = ViewMode.EmailCompose;
                    var mailItem = _item as MailItem;
                    var to = new List<string>();
                    var cc = new List<string>();
                    var bcc = new List<string>();
                    // Recipients are sorted into the three lines by type, and any other type is
                    // skipped.
                    foreach (Recipient recipient in mailItem.Recipients)
                    {
                        switch ((OlMailRecipientType) recipient.Type)
                        {
                            case OlMailRecipientType.olTo:
                                to.Add(recipient.Address);
                                break;
                            case OlMailRecipientType.olCC:
                                cc.Add(recipient.Address);
                                break;
                            case OlMailRecipientType.olBCC:
                                bcc.Add(recipient.Address);
                                break;
                        }
                    }

                    // Joined with ';' so AddSelectedToEmail can split them again; a type with no
                    // recipients gives an empty string.
                    ToAddresses = string.Join(";", to);
                    CcAddresses = string.Join(";", cc);
                    BccAddresses = string.Join(";", bcc);
                }         
            }

        }

        public bool IsEmailCompose
        {
            get { return _isEmailCompose; }
            set
            {
                if (_isEmailCompose == value) return;
                _isEmailCompose = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read by ExecuteSearchInternal to add an emailAddress ne null condition; raises no change
        /// notification.
        /// </summary>
        public bool ApplyEmailAddressFilter
        {
            get { return _applyEmailAddressFilter; }
            set
            {
                if (_applyEmailAddressFilter == value) return;
                _applyEmailAddressFilter = value;
            }
        }

        public bool IsContactPicker
        {
            get { return _isContactPicker; }
            set
            {
                if (_isContactPicker == value) return;
                _isContactPicker = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each of the three add commands merges the highlighted contacts into its own line through
        /// AddSelectedToEmail.
        /// </summary>
        private bool CanAddToAddress(object context)
        {
            return true;
        }

        private void AddToAddress(object context)
        {
            AddSelectedToEmail(EmailTarget.To);
        }

        private bool CanAddCcAddress(object context)
        {
            return true;
        }

        private void AddCcAddress(object context)
        {
            AddSelectedToEmail(EmailTarget.CC);
        }

        private bool CanAddBccAddress(object context)
        {
            return true;
        }

        private void AddBccAddress(object context)
        {
            AddSelectedToEmail(EmailTarget.BCC);
        }


        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills in the calling property's name, so setters call this without
            // arguments.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public bool CanDoSearch(object context)
        {
            return true;
        }

        /// <summary>
        /// A new search always restarts at page 1 before querying.
        /// </summary>
        public async Task ExecuteSearch(object context)
        {
            CurrentPage = 1;
            await ExecuteSearchInternal();

        }

        /// <summary>
        /// Builds an OData query for the current page, ordered by full name, and replaces Contacts
        /// with the returned page; failures are logged and leave the old results in place.
        /// </summary>
        public async Task ExecuteSearchInternal()
        {
            var searchValue = SearchValue;

            // Page 1 skips nothing; page 3 with 100 per page skips 200 and takes the next 100.
            var options = new QueryOptions()
            {
                OrderBy = "fullName",
                Top = _pageSize,
                Skip = (_currentPage - 1) * _pageSize
            };
            if (!string.IsNullOrEmpty(searchValue))
            {

                string searchField;
                // Name and Company search their own fields; any other mode, including Group,
                // searches emailAddress.
                switch (FieldSearchBy)
                {
                    case SearchBy.Company:
                        searchField = "company";
                        break;
                    case SearchBy.Name:
                        searchField = "fullName";
                        break;
                    default:
                        searchField = "emailAddress";
                        break;
                }

                // Single quotes are doubled to escape them inside the OData string literal, so
                // it's is sent as it''s.
                if (searchValue.Contains("'"))
                    searchValue = searchValue.Replace("'", "''");

                // With the email filter on, the text match is combined with emailAddress ne null,
                // so contacts without an address are dropped.
                if (ApplyEmailAddressFilter)
                {
                    options.Filter = WebAPI.Repository.OData.And(
                        WebAPI.Repository.OData.Contains(searchField, searchValue),
                        WebAPI.Repository.OData.NotEqual("emailAddress", null)).Render();
                }
                else
                {
                    options.Filter = WebAPI.Repository.OData.And(
                        WebAPI.Repository.OData.Contains(searchField, searchValue)).Render();
                }
            }
            else
            {
                // Without search text the query lists every contact, restricted to those with an
                // email address when the filter is on.
                if (ApplyEmailAddressFilter)
                {
                    options.Filter = WebAPI.Repository.OData.NotEqual("emailAddress", null).Render();
 
                }
            }


            var token = new CancellationToken();
            try
            {
                var result = await _activeContainer.Api.ContactsGetAsync(options, token);
                // Only a 200 response updates PageCount and the list; other statuses leave both
                // unchanged.
                if (result != null && result.StatusCode == HttpStatusCode.OK)
                {
                    PageCount = result.Pages;
                    // Invoke blocks until the UI thread has replaced the rows, so the count check
                    // below sees the new list.
                    _UIDispatcher.Invoke(() =>
                    {
                        Contacts.Clear();
                        foreach (var c in result.Result)
                        {
                            Contacts.Add(c);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logSupport.LogError(ex, "ExecuteSearchInternal");
            }

            // An empty page steps back through MovePrevious, which searches again; this repeats
            // one page at a time until a page has rows or page 1 is reached.
            if (_currentPage >0 && Contacts.Count == 0) MovePrevious(null);
        }

        /// <summary>
        /// Total number of pages reported by the last successful search; the CurrentPage setter
        /// uses it as the upper bound.
        /// </summary>
        public int PageCount
        {
            get { return _pageCount; }
            set
            {
                if (_pageCount == value) return;
                _pageCount = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Appends the highlighted contacts' email addresses to the chosen line, skipping any
        /// already present by exact match: To "a@x;b@x" plus b@x and c@x becomes "a@x;b@x;c@x".
        /// </summary>
        private void AddSelectedToEmail(EmailTarget target)
        {
            var selectedSource = GetSelectedItemsCallback.Invoke();
            if (selectedSource == null || selectedSource.Count == 0) return;

            var addressString = string.Empty;

            switch (target)
            {
                case EmailTarget.To:
                    addressString = ToAddresses;
                    break;
                case EmailTarget.BCC:
                    addressString = BccAddresses;
                    break;
                case EmailTarget.CC:
                    addressString = CcAddresses;
                    break;
            }

            // An empty line starts from an empty list, so no leading separator is produced.
            var addresses = !string.IsNullOrEmpty(addressString) ? addressString.Split(';').ToList() : new List<string>();
            foreach (var contact in selectedSource)
                if (!addresses.Contains(contact.EmailAddress)) addresses.Add(contact.EmailAddress);

            switch (target)
            {
                case EmailTarget.To:
                    ToAddresses = string.Join(";", addresses);
                    break;
                case EmailTarget.BCC:
                    BccAddresses = string.Join(";", addresses);
                    break;
                case EmailTarget.CC:
                    CcAddresses = string.Join(";", addresses);
                    break;
            }
        }

        public bool CanClose()
        {
            return true;
        }

        /// <summary>
        /// Runs the first search from page 1 so the dialog opens with results.
        /// </summary>
        public async Task Preload()
        {
            await ExecuteSearch(null);
        }

        public bool CanAddSelectedContact(object context)
        {
            return true;
        }

        /// <summary>
        /// Adds highlighted contacts to Selected, skipping any whose Id is already there.
        /// </summary>
        public void DoAddSelectedContact(object context)
        {
            var selectedSource = GetSelectedItemsCallback.Invoke();
            if (selectedSource != null && selectedSource.Count > 0)
            {
                foreach (WebAPI.Contracts.Contact item in selectedSource)
                {
                    WebAPI.Contracts.Contact existing = Selected.FirstOrDefault(c => c.Id == item.Id);
                    if (existing == null) Selected.Add(item);
                }
            }
        }

        public bool CanRemoveContact(object context)
        {
            return (_selectedRemoveContact != null);
        }

        /// <summary>
        /// Removes the contact chosen in the Selected list; the command is enabled only while one
        /// is chosen.
        /// </summary>
        public void DoRemoveContact(object context)
        {
            if (_selectedRemoveContact != null)
            {
                Selected.Remove(_selectedRemoveContact);
            }
        }


        /// <summary>
        /// Hides both picker panels while leaving Mode and the stored item untouched.
        /// </summary>
        public void HideSelectors()
        {
            IsContactPicker = false;
            IsEmailCompose = false;
        }

        /// <summary>
        /// Resolves each email address to contacts through the active database, blocking on each
        /// async call with Result; addresses with no match are skipped and every match is appended
        /// to Selected.
        /// </summary>
        public void AddExistingContacts(string[] emails)
        {
            if (emails == null || emails.Length == 0) return;

            var activeContainer = ServiceContainer.Current.Get<IActDatabaseService>().ActiveDatabase;
            if (activeContainer == null) return;

            var contactsService = activeContainer.Contacts;
            if (contactsService == null) return;

            // The email field metadata is fetched once and reused for each address lookup.
            var metaFields = activeContainer.Contacts.EmailFields().Result;

            foreach (var email in emails)
            {
                var contacts = contactsService.GetContactFromEmail(email, metaFields).Result;
                if (contacts == null || contacts.Count == 0)
                {
                    continue;
                }

                foreach (var contact in contacts)
                    Selected.Add(contact);
            }
        }

        /// <summary>
        /// Releases the Outlook item only if DoOk has not already released it and set it to null.
        /// </summary>
        public void Dispose()
        {
            if (_item != null)
            {
                Marshal.ReleaseComObject(_item);
                _item = null;
            }

        }

    }
}
