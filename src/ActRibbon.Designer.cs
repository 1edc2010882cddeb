using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ActOutlookAddIn.Commands;
using Microsoft.Office.Core;

namespace ActOutlookAddIn
{
    partial class ActRibbon : Microsoft.Office.Tools.Ribbon.RibbonBase, Commands.IActRibbon
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public Microsoft.Office.Tools.Ribbon.RibbonFactory RibbonFactory => this.Factory;

        public ActRibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ActRibbon));
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.ActTab = this.Factory.CreateRibbonTab();
            this.group2 = this.Factory.CreateRibbonGroup();
            this.lblSelectDatabase = this.Factory.CreateRibbonLabel();
            this.cboDatabases = this.Factory.CreateRibbonDropDown();
            this.btnInformation = this.Factory.CreateRibbonButton();
            this.group1 = this.Factory.CreateRibbonGroup();
            this.btnAddressBook = this.Factory.CreateRibbonButton();
            this.Activities = this.Factory.CreateRibbonGroup();
            this.AttachToContacts = this.Factory.CreateRibbonButton();
            this.QuickAttachToContacts = this.Factory.CreateRibbonButton();
            this.ScheduleActivity = this.Factory.CreateRibbonButton();
            this.Contacts = this.Factory.CreateRibbonGroup();
            this.CreateContact = this.Factory.CreateRibbonButton();
            this.CreateActivity = this.Factory.CreateRibbonButton();
            this.Preferences = this.Factory.CreateRibbonGroup();
            this.SynchronizeNow = this.Factory.CreateRibbonButton();
            this.ChangePreferences = this.Factory.CreateRibbonButton();
            this.grpInfo = this.Factory.CreateRibbonGroup();
            this.btnLearnMore = this.Factory.CreateRibbonButton();
            this.ActTab.SuspendLayout();
            this.group2.SuspendLayout();
            this.group1.SuspendLayout();
            this.Activities.SuspendLayout();
            this.Contacts.SuspendLayout();
            this.Preferences.SuspendLayout();
            this.grpInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "attach_to_act_contacts.ico");
            this.imageList1.Images.SetKeyName(1, "createcontact_email.ico");
            // 
            // ActTab
            // 
            this.ActTab.ControlId.ControlIdType = Microsoft.Office.Tools.Ribbon.RibbonControlIdType.Office;
            this.ActTab.Groups.Add(this.group2);
            this.ActTab.Groups.Add(this.group1);
            this.ActTab.Groups.Add(this.Activities);
            this.ActTab.Groups.Add(this.Contacts);
            this.ActTab.Groups.Add(this.Preferences);
            this.ActTab.Groups.Add(this.grpInfo);
            this.ActTab.Label = "Act!";
            this.ActTab.Name = "ActTab";
            // 
            // group2
            // 
            this.group2.Items.Add(this.lblSelectDatabase);
            this.group2.Items.Add(this.cboDatabases);
            this.group2.Items.Add(this.btnInformation);
            this.group2.Label = "Active Database Settings";
            this.group2.Name = "group2";
            // 
            // lblSelectDatabase
            // 
            this.lblSelectDatabase.Label = "label1";
            this.lblSelectDatabase.Name = "lblSelectDatabase";
            // 
            // cboDatabases
            // 
            this.cboDatabases.Label = "Active Database";
            this.cboDatabases.Name = "cboDatabases";
            this.cboDatabases.ShowLabel = false;
            this.cboDatabases.SizeString = "AAAAAAAAAAAAAA";
            this.cboDatabases.SuperTip = "Note auto attach functions will only apply to the default database selected in t" +
    "he act! preferences";
            // 
            // btnInformation
            // 
            this.btnInformation.Image = global::ActOutlookAddIn.Properties.Resources.icon_info_info_grey;
            this.btnInformation.Label = "Information";
            this.btnInformation.Name = "btnInformation";
            this.btnInformation.ShowImage = true;
            this.btnInformation.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnInformation_Click);
            // 
            // group1
            // 
            this.group1.Items.Add(this.btnAddressBook);
            this.group1.Name = "group1";
            // 
            // btnAddressBook
            // 
            this.btnAddressBook.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnAddressBook.Enabled = false;
            this.btnAddressBook.Image = ((System.Drawing.Image)(resources.GetObject("btnAddressBook.Image")));
            this.btnAddressBook.Label = "Address Book";
            this.btnAddressBook.Name = "btnAddressBook";
            this.btnAddressBook.ShowImage = true;
            this.btnAddressBook.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ShowAddressBook_Click);
            // 
            // Activities
            // 
            this.Activities.Items.Add(this.AttachToContacts);
            this.Activities.Items.Add(this.QuickAttachToContacts);
            this.Activities.Items.Add(this.ScheduleActivity);
            this.Activities.Label = "Attach";
            this.Activities.Name = "Activities";
            // 
            // AttachToContacts
            // 
            this.AttachToContacts.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.AttachToContacts.Enabled = false;
            this.AttachToContacts.Image = ((System.Drawing.Image)(resources.GetObject("AttachToContacts.Image")));
            this.AttachToContacts.Label = "Attach to Contacts";
            this.AttachToContacts.Name = "AttachToContacts";
            this.AttachToContacts.ScreenTip = "Attaches document to Contact";
            this.AttachToContacts.ShowImage = true;
            this.AttachToContacts.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.AttachToContacts_Click);
            // 
            // QuickAttachToContacts
            // 
            this.QuickAttachToContacts.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.QuickAttachToContacts.Enabled = false;
            this.QuickAttachToContacts.Image = ((System.Drawing.Image)(resources.GetObject("QuickAttachToContacts.Image")));
            this.QuickAttachToContacts.Label = "Quick Attach to Contacts";
            this.QuickAttachToContacts.Name = "QuickAttachToContacts";
            this.QuickAttachToContacts.ScreenTip = "Create history from each selected email";
            this.QuickAttachToContacts.ShowImage = true;
            this.QuickAttachToContacts.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.QuickAttachToContacts_Click);
            // 
            // ScheduleActivity
            // 
            this.ScheduleActivity.Enabled = false;
            this.ScheduleActivity.Label = "Schedule Activity";
            this.ScheduleActivity.Name = "ScheduleActivity";
            this.ScheduleActivity.ShowImage = true;
            this.ScheduleActivity.Visible = false;
            this.ScheduleActivity.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ScheduleActivity_Click);
            // 
            // Contacts
            // 
            this.Contacts.Items.Add(this.CreateContact);
            this.Contacts.Items.Add(this.CreateActivity);
            this.Contacts.Label = "Create";
            this.Contacts.Name = "Contacts";
            // 
            // CreateContact
            // 
            this.CreateContact.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.CreateContact.Enabled = false;
            this.CreateContact.Image = ((System.Drawing.Image)(resources.GetObject("CreateContact.Image")));
            this.CreateContact.Label = "Create Contact";
            this.CreateContact.Name = "CreateContact";
            this.CreateContact.ScreenTip = "Create a new contact from email(s)";
            this.CreateContact.ShowImage = true;
            this.CreateContact.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CreateContact_Click);
            // 
            // CreateActivity
            // 
            this.CreateActivity.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.CreateActivity.Enabled = false;
            this.CreateActivity.Image = ((System.Drawing.Image)(resources.GetObject("CreateActivity.Image")));
            this.CreateActivity.Label = "Create Activity";
            this.CreateActivity.Name = "CreateActivity";
            this.CreateActivity.ShowImage = true;
            this.CreateActivity.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.CreateActivity_Click);
            // 
            // Preferences
            // 
            this.Preferences.Items.Add(this.SynchronizeNow);
            this.Preferences.Items.Add(this.ChangePreferences);
            this.Preferences.Label = "Settings";
            this.Preferences.Name = "Preferences";
            // 
            // SynchronizeNow
            // 
            this.SynchronizeNow.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.SynchronizeNow.Enabled = false;
            this.SynchronizeNow.Image = ((System.Drawing.Image)(resources.GetObject("SynchronizeNow.Image")));
            this.SynchronizeNow.Label = "Synchronize Now";
            this.SynchronizeNow.Name = "SynchronizeNow";
            this.SynchronizeNow.ShowImage = true;
            this.SynchronizeNow.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.SynchronizeNow_Click);
            // 
            // ChangePreferences
            // 
            this.ChangePreferences.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.ChangePreferences.Enabled = false;
            this.ChangePreferences.Image = ((System.Drawing.Image)(resources.GetObject("ChangePreferences.Image")));
            this.ChangePreferences.Label = "Change Preferences";
            this.ChangePreferences.Name = "ChangePreferences";
            this.ChangePreferences.ShowImage = true;
            this.ChangePreferences.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ChangePreferences_Click);
            // 
            // grpInfo
            // 
            this.grpInfo.Items.Add(this.btnLearnMore);
            this.grpInfo.Label = "Help";
            this.grpInfo.Name = "grpInfo";
            // 
            // btnLearnMore
            // 
            this.btnLearnMore.ControlSize = RibbonControlSize.RibbonControlSizeLarge;
            this.btnLearnMore.Image = ((System.Drawing.Image)(resources.GetObject("btnLearnMore.Image")));
            this.btnLearnMore.Label = "Learn More";
            this.btnLearnMore.Name = "btnLearnMore";
            this.btnLearnMore.ShowImage = true;
            this.btnLearnMore.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.btnLearnMore_Click);
            // 
            // ActRibbon
            // 
            this.Name = TypeName;
            this.RibbonType = "Microsoft.Outlook.Explorer";
            this.Tabs.Add(this.ActTab);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.ActRibbon_Load);
            this.ActTab.ResumeLayout(false);
            this.ActTab.PerformLayout();
            this.group2.ResumeLayout(false);
            this.group2.PerformLayout();
            this.group1.ResumeLayout(false);
            this.group1.PerformLayout();
            this.Activities.ResumeLayout(false);
            this.Activities.PerformLayout();
            this.Contacts.ResumeLayout(false);
            this.Contacts.PerformLayout();
            this.Preferences.ResumeLayout(false);
            this.Preferences.PerformLayout();
            this.grpInfo.ResumeLayout(false);
            this.grpInfo.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        public Microsoft.Office.Tools.Ribbon.RibbonTab ActTab;
        public Microsoft.Office.Tools.Ribbon.RibbonGroup Activities;
        public Microsoft.Office.Tools.Ribbon.RibbonGroup Contacts;
        public Microsoft.Office.Tools.Ribbon.RibbonGroup Preferences;
        public Microsoft.Office.Tools.Ribbon.RibbonGroup group1;
        public System.Windows.Forms.ImageList imageList1;
        public Microsoft.Office.Tools.Ribbon.RibbonButton btnAddressBook;
        public Microsoft.Office.Tools.Ribbon.RibbonButton btnLearnMore;
        public Microsoft.Office.Tools.Ribbon.RibbonGroup grpInfo;
        public Microsoft.Office.Tools.Ribbon.RibbonButton AttachToContacts;
        public Microsoft.Office.Tools.Ribbon.RibbonButton QuickAttachToContacts;
        public Microsoft.Office.Tools.Ribbon.RibbonButton ScheduleActivity;
        public Microsoft.Office.Tools.Ribbon.RibbonButton CreateContact;
        public Microsoft.Office.Tools.Ribbon.RibbonButton CreateActivity;
        public Microsoft.Office.Tools.Ribbon.RibbonButton SynchronizeNow;
        public Microsoft.Office.Tools.Ribbon.RibbonButton ChangePreferences;
        private Microsoft.Office.Tools.Ribbon.RibbonGroup group2;
        private Microsoft.Office.Tools.Ribbon.RibbonDropDown cboDatabases;
        public bool SynchronizeNowEnabled
        {
            get => this.SynchronizeNow.Enabled;
            set => this.SynchronizeNow.Enabled = value;
        }

        #region Good stuff

        #region Extended Properties

        private static Services.ActDatabase ActiveDatabase => Services.ServiceContainer.Current.Get<Services.IActDatabaseService>().ActiveDatabase;
        private static Services.ActDatabase PrimaryDatabase => Services.ServiceContainer.Current.Get<Services.IActDatabaseService>().PrimaryDatabase;
        #endregion
        #region Event Handlers

        private void ActRibbon_Load(object sender, Microsoft.Office.Tools.Ribbon.RibbonUIEventArgs e)
        {
            _log = Services.ServiceContainer.Current.Get<Act.WebAPI.ILogSupport>();

            _log.BeginMethod(TypeName, nameof(ActRibbon_Load));

            CreateActivity.Label = Properties.Resources.ActRibbon_CreateActivity;
            ActTab.Label = Properties.Resources.ActRibbon_act;
            Contacts.Label = Properties.Resources.ActRibbon_Create;
            CreateContact.Label = Properties.Resources.ActRibbon_CreateContact;
            CreateContact.ScreenTip = Properties.Resources.ActRibbon_CreateContact_Tip;
            Activities.Label = Properties.Resources.ActRibbon_Activities;
            AttachToContacts.Label = Properties.Resources.ActRibbon_AttachContacts;
            AttachToContacts.ScreenTip = Properties.Resources.ActRibbon_AttachContactsTip;
            QuickAttachToContacts.Label = Properties.Resources.ActRibbon_QuickAttach;
            QuickAttachToContacts.ScreenTip = Properties.Resources.ActRibbon_QuickAttachTip;
            Preferences.Label = Properties.Resources.ActRibbon_Preferences;
            SynchronizeNow.Label = Properties.Resources.ActRibbon_SyncNow;
            ChangePreferences.Label = Properties.Resources.ActRibbon_ChangePreferences;

            grpInfo.Label = Properties.Resources.ActRibbon_grpInfo;
            btnLearnMore.Label = Properties.Resources.ActRibbon_btnLearnMore;

            btnAddressBook.Label = Properties.Resources.ActAddressBook_Title;

            cboDatabases.SuperTip = Properties.Resources.Ribbon_SelectDatabase_Tooltip;
            lblSelectDatabase.Label = Properties.Resources.Ribbon_SelectDatabase_Caption;
            group2.Label = Properties.Resources.Ribbon_ActiveDatabaseSettings_Caption;
            btnInformation.Label = Properties.Resources.Ribbon_Information_Caption;
            ConfigureCommands();
            IntializeDatabaseCombo();

            _log.EndMethod(TypeName, nameof(ActRibbon_Load));
        }

        private void ConfigureCommands()
        {
            ShowAddressBookCommand = new Commands.ShowAddressbookCommand();
            ShowMoreCommand = new Commands.ShowLearnMoreCommand();
            CreateOutlookAppointment = new Commands.CreateOutlookAppointmentCommand();
            ChangePreferencesCommand = new Commands.ChangePrefsCommand();
            ShowInformationCommand = new Commands.ShowInformationCommand();
            CreateContactCommand = new Commands.CreateContactCommand();
            SynchronizeNowCommand = new Commands.SyncronizeNowCommand();
        }
        private void IntializeDatabaseCombo()
        {
            _dbWrapper = new Commands.DatabaseComboWrapper(cboDatabases, this);
        }

        public bool Enabled
        {
            get =>
                CreateContact.Enabled &&
                QuickAttachToContacts.Enabled &&
                AttachToContacts.Enabled &&
                CreateActivity.Enabled &&
                ScheduleActivity.Enabled &&
                btnAddressBook.Enabled &&
                ChangePreferences.Enabled
                ;
            set
            {
                CreateContact.Enabled
                    = QuickAttachToContacts.Enabled
                    = AttachToContacts.Enabled
                    = CreateActivity.Enabled
                    = ScheduleActivity.Enabled
                    = btnAddressBook.Enabled
                    = ChangePreferences.Enabled
                    = SynchronizeNow.Enabled
                    = value
                ;
                CheckIfPreferencesAreInitialized();
            }
        }

        private void SynchronizeNow_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            if (SynchronizeNowCommand.CanExecute(this))
                SynchronizeNowCommand.Execute(this);
        }

        private void CreateContact_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            if (CreateContactCommand.CanExecute(this))
            {
                CreateContactCommand.Execute(this);
            }
        }



        private void AttachToContacts_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            _log.LogDebug($">>{nameof(AttachToContacts_Click)}: Id {e.Control.Id} / Tag {e.Control.Tag}");
            var selection = OutlookApplication.ExplorerWindows[0].Selection;
            if (!selection.EnsureMailItems()) return;


            OptionsWrapper preferences = HistoryRecordingOptions.GetActivePreferences();
            HistoryEmailRecordingOption historyOption = preferences.HistoryType;
            try
            {


                _log.LogDebug($"AttachToContacts_Click * ExplorerWindows[0].CurrentFolder.Name {OutlookApplication.ExplorerWindows[0].CurrentFolder.Name} ExplorerWindows[0].Selection.Count {selection.Count}");

                var contactEmailList = new ContactEmailList();
                contactEmailList.AddFromSelection(selection);

                var vm = new Dialogs.ActAddressBookViewModel(contactEmailList);
                var d = new Dialogs.ActAddressBook(vm);

                d.ShowDialog();
                if ((vm.Selected == null || vm.Selected.Count == 0) || d._Cancelled) return;
                var contacts = vm.Selected.Select(contact => new Act.WebAPI.Contracts.EmbeddedContact
                {
                    DisplayName = contact.FullName,
                    Id = contact.Id
                }).ToList();


                var createCount = 0;
                var activities = ActiveDatabase.Activities;
                using (var enumerator = new EmailSelectionEnumerator(selection))
                {
                    foreach (var email in enumerator)
                    {
                        var origin = (email.MailItemRootFolder == OutlookApplication.MailItemRootFolder.Sent)
                                ? Services.EmailOrigination.Sent
                                : Services.EmailOrigination.Recieved;
                        var result = activities.AddContactHistory(origin, contacts, email, historyOption, preferences.AdminAllowEmailAttachments, preferences.HistoryAttachIsPrivate, false).Result;
                        if (!string.IsNullOrEmpty(result))
                        {
                            createCount++;
                        }
                    }
                }
                if (createCount == 0) return;

                var subject = String.Join(Environment.NewLine, contactEmailList.Take(contactEmailList.Count > 10 ? 10 : contactEmailList.Count));
                if (contactEmailList.Count > 10)
                    subject += $"{Environment.NewLine}...";
                string message = $"{createCount} {Properties.Resources.ActRibbon_HistoryCreated}{Environment.NewLine}{subject}";
                Services.ServiceContainer.Notifications.ShowNotification(Properties.Resources.CreateHistory, message);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, nameof(AttachToContacts_Click));
            }
        }

        private void QuickAttachToContacts_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            OptionsWrapper preferences = HistoryRecordingOptions.GetActivePreferences();
            try
            {
                _log.LogDebug($">>{nameof(QuickAttachToContacts_Click)} * Id {e.Control.Id} / Tag {e.Control.Tag}");

                if (preferences.HistoryType == HistoryEmailRecordingOption.None)
                {
                    _log.LogDebug($"{nameof(QuickAttachToContacts_Click)} * HistoryEmailRecordingOption.{nameof(HistoryEmailRecordingOption.None)}");
                    Services.ServiceContainer.Notifications.ShowNotification(Properties.Resources.CreateHistory, Properties.Resources.ActRibbon_NoHistCreated);
                    return;
                }

                OutlookExplorer outlookExplorer = OutlookApplication.ExplorerWindows[0];

                _log.LogDebug($"{nameof(QuickAttachToContacts_Click)} * ExplorerWindows[0].CurrentFolder.Name {outlookExplorer.CurrentFolder.Name} ExplorerWindows[0].Selection.Count {outlookExplorer.Selection.Count}");

                var outlookExplorerSelection = outlookExplorer.Selection;
                var allActions = new CreateActionList();
                using (var enumerator = new EmailSelectionEnumerator(outlookExplorerSelection))
                {
                    foreach (var mailItemData in enumerator)
                    {
                        var mailActions = new CreateActionList();

                        var recipients = new RecipientInfoList(mailItemData, preferences.ContactsToBeAttachedType, preferences.ExcludeMyRecordForContacts);
                        if (recipients.Count == 0) continue;

                        //Match Recipients up with contact to be attached
                        var contacts = new ContactMatchLists(recipients, preferences.CreateMissingContacts);
                        var subject = $"{mailItemData.Originator.DisplayName.TruncateString(15)} ({mailItemData.Subject.TruncateString(15)})";
                        //Process Matched to Create History Records
                        CreateHistoryItems(mailItemData, contacts, mailActions, subject, preferences);
                        //Process Unmatched to Create Necessary Contacts
                        ProcessUnmatched(mailItemData, contacts, mailActions, subject);
                        if (mailActions.Count == 0)
                        {
                            mailActions.Add(CreateStatus.NoMatches, subject, null);
                        }
                        allActions.AddRange(mailActions);
                    }
                }
                if (allActions.Count > 0)
                    Services.ServiceContainer.Notifications.ShowNotification("Attach to Contacts", allActions.GetNotificationMessage(_log));
                _log.LogDebug($"<<{nameof(QuickAttachToContacts_Click)}");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, nameof(QuickAttachToContacts_Click));
            }
        }

        private void ProcessUnmatched(OutlookApplication.MailItemData mailItemData, ContactMatchLists contactMatchLists, CreateActionList mailActions, string subject)
        {
            if (contactMatchLists.UnMatched.Count == 0) return;
            _log.LogDebug($"{nameof(QuickAttachToContacts_Click)} * Process Unmatched");

            var dialog = new Dialogs.AttachResultDialog(ActiveDatabase);
            var viewModel = dialog.ViewModel;
            viewModel.CloseRequested += (o, args) => { dialog.Close(); };
            foreach (var contact in contactMatchLists.Matched)
                viewModel.ExistingContacts.Add(contact);
            foreach (var contact in contactMatchLists.UnMatched)
                viewModel.UnmatchedContacts.Add(contact);
            viewModel.MailData = mailItemData;
            var options = new OptionsWrapper(ActiveDatabase);
            viewModel.HistoryRecordingOption = options.HistoryType;
            viewModel.IsPrivate = options.HistoryAttachIsPrivate;
            viewModel.Subject = subject;
            viewModel.Actions = mailActions;
            dialog.ShowDialog();
        }

        private void CreateHistoryItems(OutlookApplication.MailItemData mailItem, ContactMatchLists contacts, CreateActionList mailActions, string subject, OptionsWrapper wrapper)
        {
            _log.LogDebug($"{nameof(QuickAttachToContacts_Click)} * Create History Items");

            if (contacts.Matched.Count == 0) return;

            var activities = ActiveDatabase.Activities;

            Services.EmailOrigination origin = (mailItem.MailItemRootFolder == OutlookApplication.MailItemRootFolder.Sent)
                    ? Services.EmailOrigination.Sent
                    : Services.EmailOrigination.Recieved;

            var result = activities.AddHistory(origin, contacts.Matched, mailItem, wrapper.HistoryType, wrapper.AdminAllowEmailAttachments, wrapper.HistoryAttachIsPrivate, false).Result;
            CreateStatus status = CreateStatus.Create;
            if (String.IsNullOrEmpty(result))
                status = CreateStatus.NotCreated;
            mailActions.Add(status, subject, contacts.Matched);
        }

        private void CheckIfPreferencesAreInitialized()
        {
            try
            {
                Services.ActDatabase primaryServer = PrimaryDatabase;
                Act.WebAPI.Repository.IApiClient repo = primaryServer.Api;
                if (!repo.Connected) return;
                OptionsWrapper preferences = HistoryRecordingOptions.GetPrimaryPreferences();
                if (preferences.InitialPrefSetupdate == DateTime.MaxValue)
                {
                    System.Windows.Forms.MessageBox.Show(Properties.Resources.MsgSetupPrefs, Properties.Resources.MsgTitle, System.Windows.Forms.MessageBoxButtons.OK);
                 
                    Task.Run(async () =>
                    {
                        var changedPreferences = new Dialogs.SystemPreferenceList
                        {
                            new Dialogs.SystemPreference(preferences.InitialOutlookSetupKey, DateTime.Now.ToString().ToUpper())
                        };
                        await primaryServer.Preferences.SetPreferences(changedPreferences);
                    });
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, nameof(CheckIfPreferencesAreInitialized));
            }

        }

        private void CreateActivity_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            _log.BeginMethod(TypeName, nameof(CreateActivity_Click));

            var activeDb = Services.ServiceContainer.Current.Get<Services.IActDatabaseService>().ActiveDatabase;

            Services.IActivityService activities = activeDb.Activities;
            Microsoft.Office.Interop.Outlook.MailItem wrappedItem = null;
            OutlookApplication.MailItemData mailItem = null;
            try
            {
                OutlookExplorer outlookExplorer = OutlookApplication.ExplorerWindows[0];

                _log.LogDebug($"{nameof(CreateActivity_Click)} * outlookExplorerSelection.Count {outlookExplorer.Selection.Count}");

                string outlookExplorerCurrentFolderName = outlookExplorer.CurrentFolder.Name;

                _log.LogDebug($"{nameof(CreateActivity_Click)} * outlookExplorerCurrentFolderName {outlookExplorerCurrentFolderName}");

                bool selectionIsMailItem = outlookExplorer.Selection.Count == 1;
                _log.LogDebug("CreateActivity_Click * The selection count is " + outlookExplorer.Selection.Count);
                wrappedItem = selectionIsMailItem ? outlookExplorer.Selection[1] as Microsoft.Office.Interop.Outlook.MailItem : null;
                var emailList = new ContactEmailList();
                if (wrappedItem != null)
                {
                    mailItem = new OutlookApplication.MailItemData(wrappedItem);
                    emailList.AddFromRoot(mailItem);
                }

                emailList.RemoveCurrentUser();


                Services.IContactService contacts = activeDb.Contacts;
                var emailFields = contacts.EmailFields().Result;
                var contactsFromEmail = contacts.GetContactsFromEmail(emailList, emailFields).Result;
                _log.LogDebug($"{nameof(CreateActivity_Click)} * Creating an Activity");

                string body = string.Empty;
                string regarding = string.Empty;
                if (mailItem != null)
                {
                    body = mailItem.PlainTextBody;
                    regarding = mailItem.Subject;
                }

                var dialog = new Dialogs.CreateActivity();
                Dialogs.CreateActivityViewModel viewModel = dialog.ViewModel;

                foreach (var contact in contactsFromEmail)
                    viewModel.Invitees.Add(contact);

                viewModel.Regarding = regarding;
                viewModel.Details = body;
                var result = dialog.ShowDialog(true);

                if (!result.HasValue || !result.Value) return;

                _log.LogDebug($"{nameof(CreateActivity_Click)} * Activity is to be created");

                var activity = new Act.WebAPI.Contracts.ActivityOccurrence();
                activity.InitializeFromVm(viewModel);

                var addedActivity = activities.AddActivityOccurrence(activity).Result;

                if (addedActivity != null)
                {
                    Services.ServiceContainer.Notifications.ShowNotification("Create Activity", Properties.Resources.ActivityCreated);
                }
                if (CreateOutlookAppointment.CanExecute(viewModel))
                    CreateOutlookAppointment.Execute(viewModel);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, nameof(CreateActivity_Click));
            }
            finally
            {

                if (wrappedItem != null) Marshal.ReleaseComObject(wrappedItem);
            }

        }

        private void ScheduleActivity_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            _log.LogDebug($"Id {e.Control.Id}, Tag {e.Control.Tag}");
        }

        private void ChangePreferences_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            _log.LogDebug($">>{nameof(ChangePreferences_Click)} * Id {e.Control.Id} / Tag {e.Control.Tag}");
            if (ChangePreferencesCommand.CanExecute(this))
                ChangePreferencesCommand.Execute(this);
        }

        private void btnLearnMore_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            if (ShowMoreCommand.CanExecute(this))
                ShowMoreCommand.Execute(this);
        }

        private void ShowAddressBook_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            if (ShowAddressBookCommand.CanExecute(this))
                ShowAddressBookCommand.Execute(this);
        }
        #endregion
        public void SetPreferencesEnabled()
        {

            var dbs = Services.ServiceContainer.Current.Get<Services.IActDatabaseService>();
            ChangePreferences.Enabled = dbs.ActiveDatabase.IsPrimary;
        }

        private void btnInformation_Click(object sender, Microsoft.Office.Tools.Ribbon.RibbonControlEventArgs e)
        {
            if (ShowInformationCommand.CanExecute(this))
                ShowInformationCommand.Execute(this);
        }
        public string DatabaseToolTip => cboDatabases.SuperTip;
    }
    #endregion
}
