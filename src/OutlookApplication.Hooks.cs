using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace ActOutlookAddIn
{
    /// <summary>
    /// The wrapper's joins to Outlook: built over the Application at the add-in's start, it
    /// follows explorers and inspectors, and hooks mail and calendar events after logon.
    /// </summary>
    public partial class OutlookApplication
    {
        public OutlookApplication(Outlook.Application application)
        {
            m_Application = application;
            m_Session = application.Session;
            m_Explorers = application.Explorers;
            m_Inspectors = application.Inspectors;
            m_ExplorerWindows = new List<OutlookExplorer>();
            m_InspectorWindows = new List<OutlookInspector>();
            m_emailAccounts = new List<EmailAccount>();

            foreach (Outlook.Explorer explorer in m_Explorers)
                OutlookApplication_NewExplorer(explorer);

            m_Explorers.NewExplorer += OutlookApplication_NewExplorer;
            m_Inspectors.NewInspector += OutlookApplication_NewInspector;
            m_Application.Quit += OutlookApplication_Quit;
            m_Application.MAPILogonComplete += OutlookApplication_MAPILogonComplete;
        }

        /// <summary>
        /// Received mail comes through NewMailEx and each account's Inbox; calendar items and
        /// sent mail through their folders' ItemAdd.
        /// </summary>
        private void HookEvents()
        {
            m_Application.NewMailEx += OutlookApplication_NewMailEx;

            foreach (Outlook.Account account in m_Session.Accounts)
            {
                var emailAccount = new EmailAccount(this, account);
                emailAccount.InboxItems.ItemAdd += OutlookItems_ItemAdd;
                emailAccount.CalendarItems.ItemAdd += OutlookItems_ItemAdd;
                emailAccount.SentItems.ItemAdd += SentItems_Add;
                m_emailAccounts.Add(emailAccount);
            }
        }

        /// <summary>
        /// One mail account: its store, its address, the entry ids of its Inbox and Sent Items
        /// trees, and the Items it listens to, which are kept so that their events stay hooked.
        /// </summary>
        internal class EmailAccount
        {
            public EmailAccount(OutlookApplication application, Outlook.Account account)
            {
                Outlook.Store store = account.DeliveryStore;
                StoreId = store.StoreID;
                ActiveEmail = account.SmtpAddress;

                var inbox = (Outlook.Folder)store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
                var sent = (Outlook.Folder)store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderSentMail);
                var calendar = (Outlook.Folder)store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);

                InboxFolderTreeIds = application.GetEntryIdsForFolderTree(inbox, Outlook.OlItemType.olMailItem);
                SentFolderTreeIds = application.GetEntryIdsForFolderTree(sent, Outlook.OlItemType.olMailItem);
                InboxItems = inbox.Items;
                SentItems = sent.Items;
                CalendarItems = calendar.Items;
            }

            public string StoreId { get; }

            public string ActiveEmail { get; }

            public List<string> InboxFolderTreeIds { get; }

            public List<string> SentFolderTreeIds { get; }

            public Outlook.Items InboxItems { get; private set; }

            public Outlook.Items SentItems { get; private set; }

            public Outlook.Items CalendarItems { get; private set; }

            public void Release()
            {
                _ReleaseComObject(InboxItems);
                _ReleaseComObject(SentItems);
                _ReleaseComObject(CalendarItems);
                InboxItems = SentItems = CalendarItems = null;
            }
        }
    }
}
