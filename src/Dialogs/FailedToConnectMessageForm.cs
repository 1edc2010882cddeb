/*
 * Shows a fixed, always-on-top dialog saying the add-in could not connect, with a logo, a help
 * link and a Close button. InitializeComponent builds the controls with default texts. The
 * constructor then reads the thread's UI culture, and ConfigureStrings replaces those texts with
 * resource strings and points the link at a help page for that language. Clicking the link opens
 * its own text.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ActOutlookAddIn.Dialogs
{
	public class FailedToConnectMessageForm : Form
	{
		private string _uiCultureName;
		private System.Windows.Forms.Label lblMessage;
		private System.Windows.Forms.LinkLabel lnkActHelpUrl;
		private System.Windows.Forms.Button btnClose;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.ComponentModel.IContainer components = null;

		public FailedToConnectMessageForm()
		{
			// Required for Windows Form Designer support
			InitializeComponent();

			// Must be read before ConfigureStrings, which switches on it.
			_uiCultureName = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;

			ConfigureStrings();
		}

		private void ConfigureStrings()
		{
			string culture = "en-us";
			lblMessage.Text = Properties.Resources.FailedToConnectDialog_lblMessage_Text;
			Text = Properties.Resources.FailedToConnectDialog_Title_Text;

			btnClose.Text = Properties.Resources.FailedToConnectDialog_BtnClose_Text;

			// Only a culture name of exactly "de" or "fr", in any letter case, changes the page
			// language; other names such as "de-DE" keep "en-us".
			switch (_uiCultureName.ToLower())
			{
				case "de":
					culture = "de";
					break;

				case "fr":
					culture = "fr";
					break;
			}

			//Load the correct help page based on the UI language.
			lnkActHelpUrl.Text = string.Format(@"https://help.vendor.example/hc/{0}/articles/360024432653", culture);
		}

		private void lnkActHelpUrl_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// The link's text is what gets started, so ConfigureStrings must leave a full address
			// in it.
			Process.Start(lnkActHelpUrl.Text);
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			Close();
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
			this.lblMessage = new System.Windows.Forms.Label();
			this.lnkActHelpUrl = new System.Windows.Forms.LinkLabel();
			this.btnClose = new System.Windows.Forms.Button();
			pictureBox1 = new PictureBox();
			((System.ComponentModel.ISupportInitialize)(pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// lblMessage
			// 
			this.lblMessage.Location = new System.Drawing.Point(80, 27);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(260, 42);
			this.lblMessage.TabIndex = 0;
			this.lblMessage.Text = "Act! for Outlook was unable to connect to the Web API. For more details click the" +
				" link below.";
			// 
			// lnkActHelpUrl
			// 
			this.lnkActHelpUrl.AutoSize = true;
			this.lnkActHelpUrl.Location = new System.Drawing.Point(80, 69);
			this.lnkActHelpUrl.Name = "lnkActHelpUrl";
			this.lnkActHelpUrl.Size = new System.Drawing.Size(103, 13);
			this.lnkActHelpUrl.TabIndex = 1;
			this.lnkActHelpUrl.TabStop = true;
			this.lnkActHelpUrl.Text = "http://www.vendor.example";
			this.lnkActHelpUrl.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkActHelpUrl_LinkClicked);
			// 
			// btnClose
			// 
			this.btnClose.Location = new System.Drawing.Point(346, 22);
			this.btnClose.Name = "btnClose";
			this.btnClose.Size = new System.Drawing.Size(75, 23);
			this.btnClose.TabIndex = 2;
			this.btnClose.Text = "Close";
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// pictureBox1
			// 
			pictureBox1.Image = Properties.Resources.logo;
			pictureBox1.Location = new Point(13, 22);
			pictureBox1.Name = "pictureBox1";
			pictureBox1.Size = new System.Drawing.Size(47, 47);
			pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
			pictureBox1.TabIndex = 3;
			pictureBox1.TabStop = false;
			// 
			// FailedToConnectMessageForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(454, 141);
			this.ControlBox = false;
			this.Controls.Add(pictureBox1);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.lnkActHelpUrl);
			this.Controls.Add(this.lblMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "FailedToConnectMessageForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Act! for Outlook";
			this.TopMost = true;
			((System.ComponentModel.ISupportInitialize)(pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
