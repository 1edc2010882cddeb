/*
 * Code-behind for a small WPF window whose labels come from localized resources. The OK handler
 * starts the integration executable from the folder GetActInstallPath returns, passing the "relog"
 * argument, and tells the user that Outlook must restart. Any exception there is swallowed, and
 * the window closes either way. Cancel just closes it.
 */
using System.Windows;
using System.Diagnostics;
using System;

namespace ActOutlookAddIn.Dialogs
{
	public partial class PasswordForm : Window
	{
		public PasswordForm()
		{
			InitializeComponent();

			LocalizeStrings();
		}

		private void LocalizeStrings()
		{
			this.lblPassword.Text = Properties.Resources.PasswordForm_lblPassword;
			this.btnOk.Content = Properties.Resources.PasswordForm_btnOk;
			this.btnCancel.Content = Properties.Resources.AttachContacts_btnCancel;
		}


		private void Button_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var myProcessStartInfo = new ProcessStartInfo();

				var path = AddinISPAHelper.GetActInstallPath(AddinISPAHelper.ServiceProviderType.Windows);

				myProcessStartInfo.FileName = path + "\\Act!.integration.exe";
				myProcessStartInfo.Arguments = "relog";
				Process.Start(myProcessStartInfo);

				MessageBox.Show("Outlook will need to be restarted inorder for the Act! addin to be enabled.");
			}
			catch (Exception)
			{

			}
			
			Close();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
