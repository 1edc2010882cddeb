/*
 * Collects the details of a new contact in a WPF dialog and returns them as a Contact object. A
 * caller can prefill the text boxes from an existing Contact or through the two write-only
 * properties, then shows the window modally. OK copies every box into a fresh Contact, exposed by
 * TheContact, and closes with a true result. Cancel closes with false without building anything.
 */
using Act.WebAPI.Contracts;
using ActOutlookAddIn.Properties;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace ActOutlookAddIn.Dialogs
{
    /// <summary>
    /// Interaction logic for NewContact.xaml
    /// </summary>
    public partial class NewContact : Window
    {
        /// <summary>
        /// Stays null until BuildTheContact runs, so callers should check the dialog result before
        /// reading TheContact.
        /// </summary>
        internal Contact theContact = null;

        public NewContact()
        {
            InitializeComponent();
            // Labels and button captions are set from resource strings, which is only possible
            // once InitializeComponent has created the controls.
            InitializeStrings();
        }

        /// <summary>
        /// Chains to the default constructor so the controls exist before fields are copied in. The
        /// contact is dereferenced directly, so it must not be null.
        /// </summary>
        public NewContact(Contact contact)
            : this()
        {
            txtContact.Text = contact.FullName;
            txtCompany.Text = contact.Company;
            txtTitle.Text = contact.JobTitle;
            txtPhone.Text = contact.BusinessPhone;
            txtExt.Text = contact.BusinessExtension;
            txtMobile.Text = contact.MobilePhone;
            txtFax.Text = contact.FaxPhone;
            txtEmail.Text = contact.EmailAddress;
            txtWebSite.Text = contact.Website;
            // The address is optional on the source contact; when it is null, the six address
            // boxes keep their XAML defaults.
            if (contact.BusinessAddress != null)
            {
                var address = contact.BusinessAddress;
                txtAddress1.Text = address.Line1;
                txtAddress2.Text = address.Line2;
                txtCity.Text = address.City;
                txtState.Text = address.State;
                txtZipCode.Text = address.PostalCode;
                txtCountry.Text = address.Country;
            }
        }

        /// <summary>
        /// Write-only shortcuts that prefill a single box, for callers that have only an email or a
        /// name rather than a whole Contact.
        /// </summary>
        internal string NewContact_EmailAddress
        {
            set { txtEmail.Text = value; }
        }
        internal string NewContact_ContactName
        {
            set { txtContact.Text = value; }
        }

        public bool? ShowDialog(bool doInterop)
        {
            // Setting Owner to the process's main window handle makes the native host window the
            // owner of this modal WPF dialog.
            var interopHelper = new WindowInteropHelper(this) { Owner = Process.GetCurrentProcess().MainWindowHandle };
            return base.ShowDialog();
        }

        void InitializeStrings()
        {
            lblCompany.Content = Properties.Resources.CompanyLabel;
            lblContact.Content = Properties.Resources.ContactLabel;
            lblTitle.Content = Properties.Resources.TitleLabel;
            lblPhone.Content = Properties.Resources.PhoneLabel;
            lblAddress.Content = Properties.Resources.AddressLabel;
            lblAddress2.Content = Properties.Resources.Address2Label;
            lblCity.Content = Properties.Resources.CityLabel;
            lblState.Content = Properties.Resources.State_Label;
            lblZipCode.Content = Properties.Resources.ZipCodeLabel;
            lblCountry.Content = Properties.Resources.CountryLabel;
            lblMobile.Content = Properties.Resources.MobileLabel;
            lblFax.Content = Properties.Resources.FaxLabel;
            lblEmail.Content = Properties.Resources.EmailLabel;
            lblWebsite.Content = Properties.Resources.WebsiteLabel;
            cbPrivate.Content = Properties.Resources.PrivateCheck;
            btnOK.Content = Properties.Resources.ActRibbon_CreateContact;
            btnCancel.Content = Properties.Resources.CancelButton;
            lblCreateContact.Content = Properties.Resources.ActRibbon_CreateContact;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // The contact is built before DialogResult is set, because setting it closes the modal
            // window and the caller reads TheContact once ShowDialog returns.
            BuildTheContact();
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        public Contact TheContact
        {
            get { return theContact; }
        }

        /// <summary>
        /// Always replaces theContact and always attaches an Address, even when every address box
        /// is empty. Line3 has no box and gets an empty string. IsPrivate takes the check box's
        /// nullable state as is.
        /// </summary>
        internal void BuildTheContact()
        {
            // construct a contact to return
            theContact = new Contact
            {
                FullName = txtContact.Text,
                Company = txtCompany.Text,
                JobTitle = txtTitle.Text,
                BusinessPhone = txtPhone.Text,
                BusinessExtension = txtExt.Text,
                MobilePhone = txtMobile.Text,
                FaxPhone = txtFax.Text,
                EmailAddress = txtEmail.Text,
                Website = txtWebSite.Text,

                BusinessAddress = new Address()
                {
                    Line1 = txtAddress1.Text,
                    Line2 = txtAddress2.Text,
                    Line3 = "",
                    City = txtCity.Text,
                    State = txtState.Text,
                    PostalCode = txtZipCode.Text,
                    Country = txtCountry.Text,
                },
                IsPrivate = cbPrivate.IsChecked,
            };
        }
    }
}
