/*
 * Sets the captions of the To, Cc and Bcc add buttons and their three clear buttons from localized
 * resources when the control is built.
 */
using System.Windows;
using System.Windows.Controls;

namespace ActOutlookAddIn.Dialogs
{
    /// <summary>
    /// Interaction logic for EmailRecipientControl.xaml
    /// </summary>
    public partial class EmailRecipientControl : UserControl
    {
        public EmailRecipientControl()
        {
            InitializeComponent();
            // Localize must follow InitializeComponent, because the named buttons it writes to are
            // created by that call.
            Localize();
        }

        private void Localize()
        {
            AddToButton.Content = Properties.Resources.EmailRecipientControl_AddToButton_Content;
            AddCcButton.Content = Properties.Resources.EmailRecipientControl_AddCcButton_Content;
            AddBccButton.Content = Properties.Resources.EmailRecipientControl_AddBccButton_Content;
            ToClearButton.Content = Properties.Resources.EmailRecipientControl_ClearButton_Content;
            // All three clear buttons share one caption resource.
            CcClearButton.Content = Properties.Resources.EmailRecipientControl_ClearButton_Content;
            BccClearButton.Content = Properties.Resources.EmailRecipientControl_ClearButton_Content;
        }
    }
}
