// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), which cannot be had
// here. It holds the members that the add-in calls and keeps its session in memory: stores,
// folders, items and windows. Every object is a COM object under Mono (see ComObject), so that
// Marshal.ReleaseComObject accepts it as it accepts Outlook's. Mono reaches such objects through
// a proxy, which only a virtual call passes; so that the add-in's calls (a?.B compiles to a
// non-virtual call) reach them, their members are virtual.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Base of every stand-in object: building one makes Mono call CoCreateInstance, which the
    /// native stand-in (stubs/native/ole32.c) answers with a minimal IUnknown.
    /// </summary>
    [ComImport, Guid("6b3a1f52-4c1d-4d8e-9a57-2f0c1e6d7a01")]
    public class ComObject { }

    public static class NativeStandIn
    {
        [DllImport("ole32")]
        private static extern int CoInitializeEx(IntPtr reserved, uint flags);

        /// <summary>Loads the native stand-in before the first stand-in object is built.</summary>
        public static void Load() => Marshal.Prelink(typeof(NativeStandIn).GetMethod(nameof(CoInitializeEx), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
    }

    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }
    public enum OlAddressEntryUserType
    {
        olExchangeUserAddressEntry = 0, olExchangeDistributionListAddressEntry = 1,
        olOutlookContactAddressEntry = 10, olOutlookDistributionListAddressEntry = 11,
        olExchangeRemoteUserAddressEntry = 5, olSmtpAddressEntry = 30
    }
    public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9, olFolderContacts = 10 }
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2 }
    public enum OlResponseStatus { olResponseNone = 0, olResponseOrganized = 1, olResponseTentative = 2, olResponseAccepted = 3, olResponseDeclined = 4, olResponseNotResponded = 5 }
    public enum OlReferenceType { olWeak = 0, olStrong = 1 }

    public delegate void ApplicationEvents_11_NewMailExEventHandler(string EntryIDCollection);
    public delegate void ApplicationEvents_11_MAPILogonCompleteEventHandler();
    public delegate void ApplicationEvents_11_QuitEventHandler();
    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
    public delegate void ExplorerEvents_10_CloseEventHandler();
    public delegate void ExplorerEvents_10_FolderSwitchEventHandler();
    public delegate void ExplorerEvents_10_SelectionChangeEventHandler();
    public delegate void InspectorEvents_10_CloseEventHandler();

    public class Application : ComObject
    {
        public Application(string userName, string userAddress)
        {
            Session = new NameSpace(this, userName, userAddress);
            Explorers = new Explorers();
            Inspectors = new Inspectors();
        }

        public virtual NameSpace Session { get; }
        public virtual Explorers Explorers { get; }
        public virtual Inspectors Inspectors { get; }
        public virtual event ApplicationEvents_11_NewMailExEventHandler NewMailEx;
        public virtual event ApplicationEvents_11_MAPILogonCompleteEventHandler MAPILogonComplete;
        public virtual event ApplicationEvents_11_QuitEventHandler Quit;

        /// <summary>
        /// This stub returns the first explorer, not the one that is active as Outlook's does. It
        /// gives null only when there is none.
        /// </summary>
        public virtual Explorer ActiveExplorer() => Explorers.Count > 0 ? Explorers[1] : null;

        /// <summary>Items displayed by the add-in (an appointment opened for the user).</summary>
        public virtual List<object> Displayed { get; } = new List<object>();

        public virtual object CreateItem(OlItemType itemType)
        {
            switch (itemType)
            {
                case OlItemType.olMailItem: return new MailItem(this);
                case OlItemType.olAppointmentItem: return new AppointmentItem(this);
                // This stub builds only mail and appointments. Outlook also creates contacts,
                // tasks and other items, but here those types throw a COMException.
                default: throw new COMException("The item type is not supported.");
            }
        }

        /// <summary>
        /// referenceType is ignored in this stub. The item comes back wrapped in a .NET
        /// WeakReference, whereas Outlook returns a reference to the item itself.
        /// </summary>
        public virtual object GetObjectReference(object item, OlReferenceType referenceType) => new WeakReference(item);

        public virtual void RaiseNewMailEx(string entryIds) => NewMailEx?.Invoke(entryIds);
        public virtual void RaiseMAPILogonComplete() => MAPILogonComplete?.Invoke();
        public virtual void RaiseQuit() => Quit?.Invoke();
    }

    public class NameSpace : ComObject
    {
        internal NameSpace(Application application, string userName, string userAddress)
        {
            CurrentUser = new Recipient(new AddressEntry(userName, userAddress));
            var store = new Store(application, userName);
            Stores = new List<Store> { store };
            Accounts = new List<Account> { new Account(userAddress, store) };
        }

        public virtual Recipient CurrentUser { get; }
        /// <summary>
        /// These are zero-based Lists in this stub, unlike Outlook's Accounts and Stores
        /// collections, which index from 1.
        /// </summary>
        public virtual List<Account> Accounts { get; }
        public virtual List<Store> Stores { get; }

        public virtual MAPIFolder GetDefaultFolder(OlDefaultFolders folderType) => Stores[0].GetDefaultFolder(folderType);

        public virtual object GetItemFromID(string entryIDItem, object entryIDStore = null)
        {
            var stores = Stores.Where(s => entryIDStore == null || s.StoreID == entryIDStore as string);
            object item = stores.SelectMany(s => s.AllFolders()).SelectMany(f => f.Items.Cast<object>())
                .FirstOrDefault(i => (i as OutlookItem)?.EntryID == entryIDItem);
            if (item == null)
                throw new COMException("The operation failed. An object could not be found.", unchecked((int)0x8004010F));
            return item;
        }

        public virtual Recipient CreateRecipient(string recipientName) => new Recipient(new AddressEntry(recipientName, recipientName));
    }

    public class Account : ComObject
    {
        internal Account(string smtpAddress, Store store)
        {
            SmtpAddress = smtpAddress;
            DeliveryStore = store;
        }

        public virtual string SmtpAddress { get; }
        public virtual Store DeliveryStore { get; }
    }

    public class Store : ComObject
    {
        private readonly Dictionary<OlDefaultFolders, Folder> _defaults = new Dictionary<OlDefaultFolders, Folder>();

        internal Store(Application application, string name)
        {
            StoreID = "STORE-" + Guid.NewGuid().ToString("N");
            Root = new Folder(application, this, name, OlItemType.olMailItem, null);
            Add(OlDefaultFolders.olFolderInbox, "Inbox", OlItemType.olMailItem);
            Add(OlDefaultFolders.olFolderSentMail, "Sent Items", OlItemType.olMailItem);
            Add(OlDefaultFolders.olFolderCalendar, "Calendar", OlItemType.olAppointmentItem);
            Add(OlDefaultFolders.olFolderContacts, "Contacts", OlItemType.olContactItem);
        }

        private void Add(OlDefaultFolders type, string name, OlItemType itemType)
        {
            _defaults[type] = Root.Folders.Add(name, itemType);
        }

        public virtual string StoreID { get; }
        public virtual Folder Root { get; }

        /// <summary>
        /// Only Inbox, Sent Items, Calendar and Contacts exist in this stub. Any other folder type,
        /// such as Deleted Items or Outbox, throws KeyNotFoundException, where Outlook returns the
        /// folder.
        /// </summary>
        public virtual MAPIFolder GetDefaultFolder(OlDefaultFolders folderType) => _defaults[folderType];

        internal IEnumerable<Folder> AllFolders()
        {
            var pending = new Stack<Folder>(new[] { Root });
            while (pending.Count > 0)
            {
                var folder = pending.Pop();
                yield return folder;
                foreach (Folder child in folder.Folders)
                    pending.Push(child);
            }
        }
    }

    public class MAPIFolder : ComObject
    {
        internal MAPIFolder(Application application, Store store, string name, OlItemType itemType, Folder parent)
        {
            Application = application;
            Store = store;
            Name = name;
            DefaultItemType = itemType;
            Parent = parent;
            EntryID = "FOLDER-" + Guid.NewGuid().ToString("N");
            Folders = new Folders(application, store, (Folder)this);
            Items = new Items();
        }

        internal Application Application { get; }
        internal Store Store { get; }
        public virtual string Name { get; set; }
        public virtual string EntryID { get; }
        public virtual string StoreID => Store.StoreID;
        public virtual OlItemType DefaultItemType { get; }
        public virtual Folders Folders { get; }
        public virtual Items Items { get; }
        public virtual object Parent { get; }

        /// <summary>
        /// This stub drops the folder from its parent's list outright, and a root folder with no
        /// parent is left as it is. Outlook moves a deleted folder to Deleted Items.
        /// </summary>
        public virtual void Delete() => ((Folder)Parent)?.Folders.Remove((Folder)this);
    }

    public class Folder : MAPIFolder
    {
        internal Folder(Application application, Store store, string name, OlItemType itemType, Folder parent)
            : base(application, store, name, itemType, parent) { }

        /// <summary>Puts the item into this folder and raises the folder's ItemAdd.</summary>
        public virtual void Deliver(OutlookItem item)
        {
            item.Parent = this;
            Items.Add(item);
        }
    }

    public class Folders : ComObject, IEnumerable<Folder>
    {
        private readonly List<Folder> _folders = new List<Folder>();
        private readonly Application _application;
        private readonly Store _store;
        private readonly Folder _parent;

        internal Folders(Application application, Store store, Folder parent)
        {
            _application = application;
            _store = store;
            _parent = parent;
        }

        public virtual int Count => _folders.Count;

        public virtual Folder Add(string name, object type = null)
        {
            // Outlook's second argument is an OlDefaultFolders value. This stub reads it as an
            // OlItemType, and for any other value the folder takes its parent's item type.
            var folder = new Folder(_application, _store, name, type is OlItemType t ? t : _parent.DefaultItemType, _parent);
            _folders.Add(folder);
            return folder;
        }

        internal void Remove(Folder folder) => _folders.Remove(folder);

        public virtual IEnumerator<Folder> GetEnumerator() => _folders.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Items : ComObject, IEnumerable
    {
        private readonly List<object> _items = new List<object>();

        public virtual event ItemsEvents_ItemAddEventHandler ItemAdd;

        public virtual int Count => _items.Count;

        public virtual object this[int index] => _items[index - 1];

        internal void Add(object item)
        {
            _items.Add(item);
            ItemAdd?.Invoke(item);
        }

        /// <summary>
        /// This stub removes by object and returns whether the item was found, while Outlook's
        /// Items.Remove takes a 1-based index.
        /// </summary>
        public virtual bool Remove(object item) => _items.Remove(item);

        public virtual IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    /// <summary>What mail and appointments share.</summary>
    public abstract class OutlookItem : ComObject
    {
        protected OutlookItem(Application application)
        {
            Application = application;
            Recipients = new Recipients();
        }

        public virtual Application Application { get; }
        /// <summary>
        /// This stub sets an entry id as soon as the item is built. In Outlook, a new item has no
        /// entry id until it is saved.
        /// </summary>
        public virtual string EntryID { get; } = "ITEM-" + Guid.NewGuid().ToString("N");
        public virtual object Parent { get; internal set; }
        public virtual string Subject { get; set; }
        public virtual string Body { get; set; }
        public virtual Recipients Recipients { get; }

        /// <summary>
        /// This stub joins addresses, while Outlook's To, CC, BCC and RequiredAttendees return
        /// display names, separated by semicolons.
        /// </summary>
        protected string RecipientsOf(OlMailRecipientType type)
            => string.Join("; ", Recipients.Cast<Recipient>().Where(r => r.Type == (int)type).Select(r => r.Address));

        protected void SetRecipients(OlMailRecipientType type, string addresses)
        {
            Recipients.RemoveAll(type);
            foreach (var address in (addresses ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                Recipients.Add(address.Trim()).Type = (int)type;
        }
    }

    public class MailItem : OutlookItem
    {
        internal MailItem(Application application) : base(application)
        {
            PropertyAccessor = new PropertyAccessor();
            PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E070003", 1);
        }

        public MailItem(Application application, AddressEntry sender) : this(application)
        {
            Sender = sender;
        }

        public virtual AddressEntry Sender { get; set; }
        public virtual string SenderEmailAddress => Sender?.Address;
        public virtual string SenderName => Sender?.Name;
        public virtual string SenderEmailType => Sender?.AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry ? "EX" : "SMTP";
        public virtual string HTMLBody { get; set; } = string.Empty;
        public virtual DateTime SentOn { get; set; } = new DateTime(4501, 1, 1);
        public virtual DateTime ReceivedTime { get; set; } = new DateTime(4501, 1, 1);
        public virtual bool Sent { get; set; }
        /// <summary>
        /// This stub sums the character counts of the HTML body, body and subject, instead of
        /// giving the item's size in bytes as Outlook does.
        /// </summary>
        public virtual int Size => (HTMLBody?.Length ?? 0) + (Body?.Length ?? 0) + (Subject?.Length ?? 0);
        public virtual PropertyAccessor PropertyAccessor { get; }

        public virtual string To { get => RecipientsOf(OlMailRecipientType.olTo); set => SetRecipients(OlMailRecipientType.olTo, value); }
        public virtual string CC { get => RecipientsOf(OlMailRecipientType.olCC); set => SetRecipients(OlMailRecipientType.olCC, value); }
        public virtual string BCC { get => RecipientsOf(OlMailRecipientType.olBCC); set => SetRecipients(OlMailRecipientType.olBCC, value); }

        /// <summary>Writes the item, headers then body, to the named file.</summary>
        public virtual void SaveAs(string path, object type = null)
        {
            // This stub ignores the type argument and always writes plain text headers and a body,
            // with the date in RFC 1123 form, rather than the format Outlook would save.
            File.WriteAllText(path,
                $"From: {SenderName} <{SenderEmailAddress}>\r\nTo: {To}\r\nCc: {CC}\r\nSubject: {Subject}\r\n" +
                $"Date: {(Sent ? SentOn : ReceivedTime):R}\r\n\r\n{Body}");
        }
    }

    public class AppointmentItem : OutlookItem
    {
        internal AppointmentItem(Application application) : base(application) { }

        public AppointmentItem(Application application, AddressEntry organizer) : this(application)
        {
            Organizer = organizer;
        }

        public virtual AddressEntry Organizer { get; set; }
        public virtual bool ResponseRequested { get; set; }
        public virtual OlResponseStatus ResponseStatus { get; set; }
        /// <summary>
        /// This stub makes this id settable, while in Outlook GlobalAppointmentID is read-only.
        /// </summary>
        public virtual string GlobalAppointmentID { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
        public virtual DateTime Start { get; set; }
        public virtual DateTime End { get; set; }
        public virtual bool AllDayEvent { get; set; }
        public virtual string Location { get; set; }
        public virtual string RequiredAttendees { get => RecipientsOf(OlMailRecipientType.olTo); set => SetRecipients(OlMailRecipientType.olTo, value); }

        public virtual AddressEntry GetOrganizer() => Organizer;

        /// <summary>
        /// This stub opens no window and ignores the modal argument: it only records the item in
        /// Application.Displayed.
        /// </summary>
        public virtual void Display(object modal = null) => Application.Displayed.Add(this);
    }

    public class Recipient : ComObject
    {
        public Recipient(AddressEntry addressEntry)
        {
            AddressEntry = addressEntry;
        }

        public virtual AddressEntry AddressEntry { get; }
        public virtual int Type { get; set; } = (int)OlMailRecipientType.olTo;
        public virtual string Address => AddressEntry.Address;
        public virtual string Name => AddressEntry.Name;
    }

    public class Recipients : ComObject, IEnumerable
    {
        private readonly List<Recipient> _recipients = new List<Recipient>();

        public virtual int Count => _recipients.Count;

        public virtual Recipient this[int index] => _recipients[index - 1];

        public virtual Recipient Add(string name)
        {
            var recipient = new Recipient(new AddressEntry(name, name));
            _recipients.Add(recipient);
            return recipient;
        }

        public virtual void Add(Recipient recipient) => _recipients.Add(recipient);

        internal void RemoveAll(OlMailRecipientType type) => _recipients.RemoveAll(r => r.Type == (int)type);

        public virtual IEnumerator GetEnumerator() => _recipients.ToList().GetEnumerator();
    }

    public class AddressEntry : ComObject
    {
        public AddressEntry(string name, string address, OlAddressEntryUserType userType = OlAddressEntryUserType.olSmtpAddressEntry)
        {
            Name = name;
            Address = address;
            AddressEntryUserType = userType;
            Members = new AddressEntries();
            PropertyAccessor = new PropertyAccessor();
        }

        public virtual string Name { get; }
        /// <summary>For an Exchange user, its X500 address; PrimarySmtpAddress holds the mail address.</summary>
        public virtual string Address { get; }
        public virtual string PrimarySmtpAddress { get; set; }
        public virtual OlAddressEntryUserType AddressEntryUserType { get; }
        public virtual AddressEntries Members { get; }
        public virtual PropertyAccessor PropertyAccessor { get; }

        public virtual ExchangeUser GetExchangeUser()
            => AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry || AddressEntryUserType == OlAddressEntryUserType.olExchangeRemoteUserAddressEntry
                ? new ExchangeUser(Name, PrimarySmtpAddress) : null;

        public virtual ExchangeDistributionList GetExchangeDistributionList()
            => AddressEntryUserType == OlAddressEntryUserType.olExchangeDistributionListAddressEntry ? new ExchangeDistributionList(Members) : null;
    }

    public class AddressEntries : ComObject, IEnumerable
    {
        private readonly List<AddressEntry> _entries = new List<AddressEntry>();

        public virtual int Count => _entries.Count;

        public virtual void Add(AddressEntry entry) => _entries.Add(entry);

        public virtual IEnumerator GetEnumerator() => _entries.ToList().GetEnumerator();
    }

    public class ExchangeUser : ComObject
    {
        internal ExchangeUser(string name, string primarySmtpAddress)
        {
            Name = name;
            PrimarySmtpAddress = primarySmtpAddress;
        }

        public virtual string Name { get; }
        public virtual string PrimarySmtpAddress { get; }
    }

    public class ExchangeDistributionList : ComObject
    {
        internal ExchangeDistributionList(AddressEntries members)
        {
            Members = members;
        }

        public virtual AddressEntries Members { get; }
    }

    public class PropertyAccessor : ComObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public virtual dynamic GetProperty(string schemaName)
        {
            if (!_properties.TryGetValue(schemaName, out var value))
                throw new COMException($"The property \"{schemaName}\" is unknown or cannot be found.");
            return value;
        }

        public virtual void SetProperty(string schemaName, object value) => _properties[schemaName] = value;
    }

    public class Selection : ComObject, IEnumerable
    {
        private readonly List<object> _items;

        public Selection(IEnumerable<object> items)
        {
            _items = items.ToList();
        }

        public virtual int Count => _items.Count;

        public virtual object this[int index] => _items[index - 1];

        public virtual IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Explorer : ComObject
    {
        public Explorer(MAPIFolder currentFolder)
        {
            CurrentFolder = currentFolder;
            Selection = new Selection(new object[0]);
        }

        public virtual MAPIFolder CurrentFolder { get; private set; }
        public virtual Selection Selection { get; private set; }
        public virtual object ActiveInlineResponse { get; set; }
        public virtual event ExplorerEvents_10_CloseEventHandler Close;
        public virtual event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        public virtual event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        public virtual void SwitchFolder(MAPIFolder folder)
        {
            CurrentFolder = folder;
            FolderSwitch?.Invoke();
        }

        public virtual void Select(IEnumerable<object> items)
        {
            Selection = new Selection(items);
            SelectionChange?.Invoke();
        }

        public virtual void RaiseClose() => Close?.Invoke();
    }

    public class Explorers : ComObject, IEnumerable
    {
        private readonly List<Explorer> _explorers = new List<Explorer>();

        public virtual event ExplorersEvents_NewExplorerEventHandler NewExplorer;

        public virtual int Count => _explorers.Count;

        public virtual Explorer this[int index] => _explorers[index - 1];

        /// <summary>
        /// This stub takes an explorer that is already built and raises NewExplorer at once.
        /// Outlook's Explorers.Add creates the explorer from a folder.
        /// </summary>
        public virtual void Add(Explorer explorer)
        {
            _explorers.Add(explorer);
            NewExplorer?.Invoke(explorer);
        }

        public virtual IEnumerator GetEnumerator() => _explorers.ToList().GetEnumerator();
    }

    public class Inspector : ComObject
    {
        public Inspector(object currentItem)
        {
            CurrentItem = currentItem;
        }

        public virtual object CurrentItem { get; }
        public virtual event InspectorEvents_10_CloseEventHandler Close;

        public virtual void RaiseClose() => Close?.Invoke();
    }

    public class Inspectors : ComObject, IEnumerable
    {
        private readonly List<Inspector> _inspectors = new List<Inspector>();

        public virtual event InspectorsEvents_NewInspectorEventHandler NewInspector;

        public virtual int Count => _inspectors.Count;

        /// <summary>
        /// This stub takes an inspector that is already built. Outlook's Inspectors.Add creates one
        /// for an item.
        /// </summary>
        public virtual void Add(Inspector inspector)
        {
            _inspectors.Add(inspector);
            NewInspector?.Invoke(inspector);
        }

        public virtual IEnumerator GetEnumerator() => _inspectors.ToList().GetEnumerator();
    }

    /// <summary>Named by the add-in's inspector wrapper; Outlook's contact item.</summary>
    public class ContactItem : OutlookItem
    {
        public ContactItem(Application application) : base(application) { }
    }
}
