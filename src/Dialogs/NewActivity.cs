/*
 * Hosts a WebBrowser that silently signs the user in and opens a page for creating an activity
 * from the given contacts, subject and body. The constructor only stores the values and blanks the
 * browser, so LogOn must be called to POST them to the silent-login page, with the activity helper
 * page sent as the redirect. The form is COM-visible and is the browser's scripting object, so
 * page script can call setLoginStatus. The form also closes itself once a loaded page body
 * contains "Close This Window".
 */
using System;
using System.Windows.Forms;
using System.Security.Policy;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Web;

namespace ActOutlookAddIn.Dialogs
{
	[ComVisible(true)]
	[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
	public class NewActivity : Form
	{
		private WebBrowser WebBrowser;
		#region vars
		protected object flags = 0;
		protected object targetFrame = string.Empty;
		protected byte[] postData = null;
		protected object headers = string.Empty;
		protected IWin32Window _parent = null;
		#endregion

		#region Param
		protected string displayName = string.Empty;
		protected string emailAddress = string.Empty;
		protected string _databaseInfo = null;
		protected Guid[] _contactGuids = null;
		protected string _creationTime = null;
		protected string _subject = null;
		protected string _body = null;
		protected bool isLoggedIn = false;
		#endregion

		#region default
		protected string defaultURL = string.Empty;
		protected string defaultVirtual = string.Empty;
		#endregion

		#region Secure Webservices
		protected string url = string.Empty;
		protected string virtualName = string.Empty;

		#endregion

		private System.ComponentModel.IContainer components = null;

		#region Contructor
        public NewActivity(IWin32Window parent, string displayName, string emailAddress, string databaseInfo, Guid[] ContactGuids, string creationTime, string subject, string body, string url, string virtualFolderName)
		{
			try
			{
				InitializeComponent();

				WebBrowser.AllowWebBrowserDrop = false;
				WebBrowser.IsWebBrowserContextMenuEnabled = false;
				WebBrowser.WebBrowserShortcutsEnabled = false;
				// Exposes this form's public methods, such as setLoginStatus, to script in the
				// hosted pages; this needs the ComVisible attribute on the class.
				WebBrowser.ObjectForScripting = this;
				WebBrowser.Navigate("about:blank", null, null, null);

				this._parent = parent;

				this.displayName = displayName;
				this.emailAddress = emailAddress;
				this._databaseInfo = databaseInfo;
				this._contactGuids = ContactGuids;
				this._creationTime = creationTime;
				this._subject = subject;
				this._body = body;

				this.url = url;
				// An empty url or virtual folder falls back to the matching default field.
				if (url.Length.Equals(0))
				{
					this.url = this.defaultURL;
				}

				this.virtualName = virtualFolderName;
                if (this.virtualName.Length.Equals(0))
				{
					this.virtualName = this.defaultVirtual;
				}
			}
			catch (Exception)
			{
			}
		}
		#endregion

		/// <summary>
		/// Log in using the given id/email address.
		/// </summary>
		public void LogOn()
		{
			try
			{
                string contactIDs = string.Empty;
                // Joins the contact GUIDs with commas, so two IDs give "id1,id2"; a null array
                // throws here and the exception is logged.
                foreach (var id in this._contactGuids)
                {
					if (contactIDs != string.Empty)
                        contactIDs += ",";

                    contactIDs += id.ToString();
                }
                

				// The subject is XML-escaped before URL-encoding, e.g. "A&B" becomes "A&amp;B" and
				// is sent as "A%26amp%3bB". The body is only URL-encoded.
				string subject = System.Security.SecurityElement.Escape(this._subject);
                // Built from the same url and virtual folder as the login address; values that
                // don't form an absolute URI throw UriFormatException, which is logged.
                Uri safeRedirectURL = new Uri($"{this.url}/{this.virtualName}/Activities/OutlookActivityHelper.aspx");
                string strParameters = string.Format("info={0}&name={1}&email={2}&redirUrl={3}&contactIDs={4}&creationTime={5}&subject={6}&body={7}",
													_databaseInfo,
                                                    HttpUtility.UrlEncode(this.displayName),
                                                    HttpUtility.UrlEncode(this.emailAddress),
                                                    HttpUtility.UrlEncode(safeRedirectURL.OriginalString),
                                                    HttpUtility.UrlEncode(contactIDs),
													HttpUtility.UrlEncode(this._creationTime),
													HttpUtility.UrlEncode(subject),
													HttpUtility.UrlEncode(this._body)
                                                    );

                // The fields are sent as a UTF-8 body with a form-urlencoded header, which makes
                // Navigate issue a POST instead of a GET.
                byte[] postData = System.Text.Encoding.UTF8.GetBytes(strParameters);
                string headers = "Content-Type: application/x-www-form-urlencoded";

                // Construct a URL based on the virtual folder to log in silently.
                Uri url = new Uri(this.url + @"/" + this.virtualName + @"/silentLogin.aspx");

                // The empty target frame name loads the response in this browser.
                this.WebBrowser.Navigate(url, string.Empty, postData, headers);//silent login
			}
			catch (Exception ex)
			{
				Services.ServiceContainer.Logger.LogError(ex, "LogOn");
			}
		} 
        public void setLoginStatus(string status)
        {
	        try
	        {
				// "true" in any letter case counts as logged in; any other text closes the form,
				// and a null status changes nothing because its exception is swallowed.
				this.isLoggedIn = (status.ToLower() == "true");
			
				if(!this.isLoggedIn)
				{
					this.Close();
				}
	        }
	        catch (Exception)
	        {
	        }
		}
		#region ACTFCKEditor
		private void NewActivity_Load(object sender, EventArgs e)
		{
		}
		#endregion


		/// <summary>
		/// Click on the exit button.
		/// </summary>		
		public void btnExit_Click(object sender, EventArgs e)
		{
			this.Close();
		}
		private void NewActivity_FormClosed(object sender, FormClosedEventArgs e)
		{
			// Focus goes back to the owner only when it is a WinForms control; other window
			// handles are left alone.
			if (this._parent is Control parent)
			{
				parent.Focus();
			}
		}

        private void WebBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            TryToCloseWindow();
        }

        private void WebBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            TryToCloseWindow();
        }

        private void WebBrowser_ProgressChanged(object sender, WebBrowserProgressChangedEventArgs e)
        {
            TryToCloseWindow();
        }

        private void WebBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            TryToCloseWindow();
        }

        /// <summary>
        /// Runs from all four browser events so the check repeats whenever the page may have
        /// changed; the null checks cover the time before any document has loaded.
        /// </summary>
        private void TryToCloseWindow()
        {
            if (WebBrowser != null && WebBrowser.Document != null && WebBrowser.Document.Body != null && WebBrowser.Document.Body.OuterHtml != null)
            {
                string strHtml = this.WebBrowser.Document.Body.OuterHtml;
                // The text match is case-sensitive; Stop halts further loading before the form
                // closes.
                if (strHtml.IndexOf("Close This Window") >= 0)
                {
                    WebBrowser.Stop();
                    this.Close();
                }
            }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NewActivity));
			this.WebBrowser = new System.Windows.Forms.WebBrowser();
			this.SuspendLayout();
			// 
			// WebBrowser
			// 
			resources.ApplyResources(this.WebBrowser, "WebBrowser");
			this.WebBrowser.MinimumSize = new System.Drawing.Size(20, 20);
			this.WebBrowser.Name = "WebBrowser";
			this.WebBrowser.ProgressChanged += new System.Windows.Forms.WebBrowserProgressChangedEventHandler(this.WebBrowser_ProgressChanged);
			this.WebBrowser.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.WebBrowser_Navigating);
			this.WebBrowser.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.WebBrowser_DocumentCompleted);
			this.WebBrowser.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.WebBrowser_Navigated);
			// 
			// NewActivity
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.WebBrowser);
			this.Name = "NewActivity";
			this.Load += new System.EventHandler(this.NewActivity_Load);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.NewActivity_FormClosed);
			this.ResumeLayout(false);
		}
    }
}
