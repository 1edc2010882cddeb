/*
 * Hosts the create-activity form as a modal window whose data context is a
 * CreateActivityViewModel; the view model closes it through CloseRequested and makes it the owner
 * of its own child dialogs through GetMeAsOwner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Diagnostics;

namespace ActOutlookAddIn.Dialogs
{
    /// <summary>
    /// Interaction logic for CreateActivity.xaml
    /// </summary>
    public partial class CreateActivity : System.Windows.Window
    {
        public CreateActivityViewModel ViewModel { get { return DataContext as CreateActivityViewModel; } }
        public CreateActivity()
        {
            InitializeComponent();
            DataContext = new CreateActivityViewModel(CloseRequested, GetMeAsOwner);
        }

        private Window GetMeAsOwner()
        {
            return this;
        }

        private void CloseRequested(bool isSuccess)
        {
            this.DialogResult = isSuccess;
            this.Close();
        }
        public new bool ? ShowDialog(bool doInterop)
        {
            // Parents the window to the current process's main window handle, then shows it
            // modally.
            var helper = new WindowInteropHelper(this) { Owner = Process.GetCurrentProcess().MainWindowHandle };
            return base.ShowDialog();
        }
    }
}
