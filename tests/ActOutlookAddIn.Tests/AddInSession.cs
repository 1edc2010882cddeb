using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ActOutlookAddIn.Services;
using Microsoft.Office.Interop.Outlook;
using Xunit;

namespace ActOutlookAddIn.Tests
{
    /// <summary>
    /// The add-in joined in this process as its start joins it: an Outlook session after logon and
    /// the primary database connected to a server stand-in. Mail put into the Filed subfolders of
    /// Inbox and Sent Items is classified as the add-in classifies it, but raises no event.
    /// </summary>
    public sealed class AddInSession : IDisposable
    {
        public AddInSession()
        {
            string home = Environment.GetEnvironmentVariable("HOME");
            foreach (string folder in new[] { Path.Combine(home, ".mono"), Path.Combine(home, ".local", "share", "ActOutlookAddIn") })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Server = new CrmServer(Outlook.SetUp);
            Server.Register(home);

            NativeStandIn.Load();
            Application = new Application("Pat Owner", "pat@home.example");
            Application.Explorers.Add(new Explorer(Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox)));
            InboxFiled = ((Folder)Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderInbox)).Folders.Add("Filed");
            SentFiled = ((Folder)Application.Session.GetDefaultFolder(OlDefaultFolders.olFolderSentMail)).Folders.Add("Filed");
            Wrapper = new OutlookApplication(Application);
            Application.RaiseMAPILogonComplete();

            Helper = new AddinAPIHelper();
            Assert.True(Helper.PrepareApi(TaskScheduler.Default, null).Result);
            Databases = ServiceContainer.Current.Get<IActDatabaseService>();
        }

        public CrmServer Server { get; }
        public Application Application { get; }
        public Folder InboxFiled { get; }
        public Folder SentFiled { get; }
        public OutlookApplication Wrapper { get; }
        public AddinAPIHelper Helper { get; }
        public IActDatabaseService Databases { get; }
        public ActDatabase Database => Databases.PrimaryDatabase;

        public static AddressEntry Entry(string name, string address) => new AddressEntry(name, address);

        /// <summary>A sent mail that lands in the folder given.</summary>
        public MailItem Mail(Folder folder, AddressEntry from, string to, string cc = null, string subject = "Subject")
        {
            var mail = new MailItem(Application, from)
            {
                Subject = subject, Body = "Body", HTMLBody = "<p>Body</p>", Sent = true,
                SentOn = new DateTime(2026, 3, 4, 5, 6, 7), ReceivedTime = new DateTime(2026, 3, 4, 5, 7, 8), To = to, CC = cc
            };
            folder.Deliver(mail);
            return mail;
        }

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("add-in")]
    public class AddInCollection : ICollectionFixture<AddInSession> { }
}
