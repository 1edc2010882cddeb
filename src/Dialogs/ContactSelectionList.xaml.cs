/*
 * User control that lists contacts in a table with contact, company and email columns and a
 * remove-selected button. Once InitializeComponent has built the named elements, the column
 * headers and the button caption are set from localized resources, reusing the address book's
 * column header strings.
 */
using System.Windows;
using System.Windows.Controls;

namespace ActOutlookAddIn.Dialogs
{
    /// <summary>
    /// Interaction logic for ContactSelectionList.xaml
    /// </summary>
    public partial class ContactSelectionList : UserControl
    {
        public ContactSelectionList()
        {
            InitializeComponent();
            Localize();
        }

        private void Localize()
        {
            this.ContactColumn.Header = Properties.Resources.ActAddressBook_ContactColumn_Header;
            this.CompanyColumn.Header = Properties.Resources.ActAddressBook_CompanyColumn_Header;
            this.EmailColumn.Header = Properties.Resources.ActAddressBook_EmailColumn_Header;
            this.RemoveSelectedButton.Content = Properties.Resources.ContactSelectionList_RemoveSelectedButton_Content;
        }
    }
}
