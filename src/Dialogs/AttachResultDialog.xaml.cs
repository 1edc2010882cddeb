/*
 * Hosts the window that shows attach results. The database constructor builds an
 * AttachResultsDialogViewModel, makes it the DataContext, and answers the view model's
 * GetParentWindow requests with this window, so any dialog the view model opens is owned by it.
 * Label and button texts are then filled from resources.
 */
using System.Windows;

namespace ActOutlookAddIn.Dialogs
{
    /// <summary>
    /// Interaction logic for AttachResultDialog.xaml
    /// </summary>
    public partial class AttachResultDialog : Window
    {
        public AttachResultDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so InitializeComponent has already
        /// created the named elements that Localize writes to.
        /// </summary>
        public AttachResultDialog(Services.ActDatabase database) : this()
        {
            
            var context = new AttachResultsDialogViewModel(database);
            context.GetParentWindow += this.Context_GetParentWindow;
            this.DataContext = context;
            this.Localize();
        }

        private void Context_GetParentWindow(object sender, GetParentWindowArgs e)
        {
            e.Parent = this;
        }

        /// <summary>
        /// Null when the window was built with the parameterless constructor, or when DataContext
        /// holds something other than this view model.
        /// </summary>
        public AttachResultsDialogViewModel ViewModel => this.DataContext as AttachResultsDialogViewModel;

        private void Localize()
        {
            this.txtSuccessfulMatches.Text = Properties.Resources.AttachResultDialog_txtSuccessfulMatches;
            this.txtUnmatchedEmails.Text = Properties.Resources.AttachResultDialog_txtUnmatchedEmails;
            this.txtAttachNew.Text = Properties.Resources.AttachResultDialog_btnAttachToNewContact;
            this.txtAttachDiff.Text = Properties.Resources.AttachResultDialog_btnAttachToDifferentContact;
            this.btnClose.Content = Properties.Resources.AttachResultDialog_btnClose;
        }
    }
}
