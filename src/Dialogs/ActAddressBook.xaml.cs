using Act.WebAPI.Contracts;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ActOutlookAddIn.Dialogs
{
    /// <summary>
    /// The address book over ActAddressBookViewModel: search or browse a group, pick contacts,
    /// and fill To, CC and BCC of the open reply.
    /// </summary>
    public partial class ActAddressBook : Window
    {
        /// <summary>
        /// True until OK closes the window, so a window closed in any other way counts as
        /// cancelled.
        /// </summary>
        public bool _Cancelled = true;

        public ActAddressBook(ActAddressBookViewModel viewModel)
        {
            InitializeComponent();
            Localize();

            DataContext = viewModel;
            viewModel.GetSelectedItemsCallback = GetSelectedContacts;
            viewModel.CloseRequestCallback = () =>
            {
                _Cancelled = false;
                DialogResult = true;
            };
            viewModel.CancelRequestCallback = () => DialogResult = false;
            Loaded += async (sender, e) => await viewModel.Preload();
        }

        private void Localize()
        {
            Title = Properties.Resources.ActAddressBook_Title;
            lblSearchBy.Text = Properties.Resources.ActAddressBook_SearchBy;
            rbName.Content = Properties.Resources.ActAddressBook_Name;
            rbEmail.Content = Properties.Resources.ActAddressBook_Email;
            rbCompany.Content = Properties.Resources.ActAddressBook_Company;
            rbGroup.Content = Properties.Resources.ActAddressBook_Group;
            ContactColumn.Header = Properties.Resources.ActAddressBook_ContactColumn_Header;
            EmailColumn.Header = Properties.Resources.ActAddressBook_EmailColumn_Header;
            CompanyColumn.Header = Properties.Resources.ActAddressBook_CompanyColumn_Header;
            btnPrevious.Content = Properties.Resources.ActAddressBook_Previous;
            lblPageOf.Text = Properties.Resources.ActAddressBook_PageOf;
            btnNext.Content = Properties.Resources.ActAddressBook_Next;
            btnAdd.Content = Properties.Resources.ActAddressBook_Add;
            lblSelectedContacts.Text = Properties.Resources.ActAddressBook_SelectedContacts;
            btnOk.Content = Properties.Resources.ActAddressBook_OK;
            btnCancel.Content = Properties.Resources.CancelButton;
        }

        /// <summary>
        /// Only one result can be picked.
        /// </summary>
        public void SetSingleSelect()
        {
            ResultsGrid.SelectionMode = DataGridSelectionMode.Single;
        }

        /// <summary>
        /// The contacts selected in the results.
        /// </summary>
        public List<Contact> GetSelectedContacts()
        {
            return ResultsGrid.SelectedItems.Cast<Contact>().ToList();
        }
    }
}
