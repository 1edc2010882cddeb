// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), which cannot be had
// here. It holds the members that the add-in calls and keeps its session in memory: stores,
// folders, items and windows. Every object is a COM object under Mono (see ComObject), so that
// Marshal.ReleaseComObject accepts it as it accepts Outlook's.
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

        public NameSpace Session { get; }
        public Explorers Explorers { get; }
        public Inspectors Inspectors { get; }
        public event ApplicationEvents_11_NewMailExEventHandler NewMailEx;
        public event ApplicationEvents_11_MAPILogonCompleteEventHandler MAPILogonComplete;
        public event ApplicationEvents_11_QuitEventHandler Quit;

        public Explorer ActiveExplorer() => Explorers.Count > 0 ? Explorers[1] : null;

        /// <summary>Items displayed by the add-in (an appointment opened for the user).</summary>
        public List<object> Displayed { get; } = new List<object>();

        public object CreateItem(OlItemType itemType)
        {
            switch (itemType)
            {
                case OlItemType.olMailItem: return new MailItem(this);
                case OlItemType.olAppointmentItem: return new AppointmentItem(this);
                default: throw new COMException("The item type is not supported.");
            }
        }

        public object GetObjectReference(object item, OlReferenceType referenceType) => new WeakReference(item);

        public void RaiseNewMailEx(string entryIds) => NewMailEx?.Invoke(entryIds);
        public void RaiseMAPILogonComplete() => MAPILogonComplete?.Invoke();
        public void RaiseQuit() => Quit?.Invoke();
    }

    public class NameSpace : ComObject
    {
        private readonly Application _application;

        internal NameSpace(Application application, string userName, string userAddress)
        {
            _application = application;
            CurrentUser = new Recipient(new AddressEntry(userName, userAddress));
            var store = new Store(application, userName);
            Stores = new List<Store> { store };
            Accounts = new List<Account> { new Account(userAddress, store) };
        }

        public Recipient CurrentUser { get; }
        public List<Account> Accounts { get; }
        public List<Store> Stores { get; }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType) => Stores[0].GetDefaultFolder(folderType);

        public object GetItemFromID(string entryIDItem, object entryIDStore = null)
        {
            var stores = Stores.Where(s => entryIDStore == null || s.StoreID == entryIDStore as string);
            object item = stores.SelectMany(s => s.AllFolders()).SelectMany(f => f.Items.Cast<object>())
                .FirstOrDefault(i => (i as OutlookItem)?.EntryID == entryIDItem);
            if (item == null)
                throw new COMException("The operation failed. An object could not be found.", unchecked((int)0x8004010F));
            return item;
        }

        public Recipient CreateRecipient(string recipientName) => new Recipient(new AddressEntry(recipientName, recipientName));
    }

    public class Account : ComObject
    {
        internal Account(string smtpAddress, Store store)
        {
            SmtpAddress = smtpAddress;
            DeliveryStore = store;
        }

        public string SmtpAddress { get; }
        public Store DeliveryStore { get; }
    }

    public class Store : ComObject
    {
        private readonly Dictionary<OlDefaultFolders, Folder> _defaults = new Dictionary<OlDefaultFolders, Folder>();

        internal Store(Application application, string name)
        {
            StoreID = "STORE-" + Guid.NewGuid().ToString("N");
            Root = new Folder(application, this, name, OlItemType.olMailItem, null);
            Add(application, OlDefaultFolders.olFolderInbox, "Inbox", OlItemType.olMailItem);
            Add(application, OlDefaultFolders.olFolderSentMail, "Sent Items", OlItemType.olMailItem);
            Add(application, OlDefaultFolders.olFolderCalendar, "Calendar", OlItemType.olAppointmentItem);
            Add(application, OlDefaultFolders.olFolderContacts, "Contacts", OlItemType.olContactItem);
        }

        private void Add(Application application, OlDefaultFolders type, string name, OlItemType itemType)
        {
            _defaults[type] = Root.Folders.Add(name, itemType);
        }

        public string StoreID { get; }
        public Folder Root { get; }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folderType) => _defaults[folderType];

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
        public string Name { get; set; }
        public string EntryID { get; }
        public string StoreID => Store.StoreID;
        public OlItemType DefaultItemType { get; }
        public Folders Folders { get; }
        public Items Items { get; }
        public object Parent { get; }

        public void Delete() => ((Folder)Parent)?.Folders.Remove((Folder)this);
    }

    public class Folder : MAPIFolder
    {
        internal Folder(Application application, Store store, string name, OlItemType itemType, Folder parent)
            : base(application, store, name, itemType, parent) { }

        /// <summary>Puts the item into this folder and raises the folder's ItemAdd.</summary>
        public void Deliver(OutlookItem item)
        {
            item.Parent = this;
            Items.Add(item);
        }
    }

    public class Folders : ComObject, IEnumerable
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

        public int Count => _folders.Count;

        public Folder Add(string name, object type = null)
        {
            var folder = new Folder(_application, _store, name, type is OlItemType t ? t : _parent.DefaultItemType, _parent);
            _folders.Add(folder);
            return folder;
        }

        internal void Remove(Folder folder) => _folders.Remove(folder);

        public IEnumerator GetEnumerator() => _folders.ToList().GetEnumerator();
    }

    public class Items : ComObject, IEnumerable
    {
        private readonly List<object> _items = new List<object>();

        public event ItemsEvents_ItemAddEventHandler ItemAdd;

        public int Count => _items.Count;

        public object this[int index] => _items[index - 1];

        internal void Add(object item)
        {
            _items.Add(item);
            ItemAdd?.Invoke(item);
        }

        public bool Remove(object item) => _items.Remove(item);

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    /// <summary>What mail and appointments share.</summary>
    public abstract class OutlookItem : ComObject
    {
        protected OutlookItem(Application application)
        {
            Application = application;
            Recipients = new Recipients();
        }

        public Application Application { get; }
        public string EntryID { get; } = "ITEM-" + Guid.NewGuid().ToString("N");
        public object Parent { get; internal set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public Recipients Recipients { get; }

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

        public AddressEntry Sender { get; set; }
        public string SenderEmailAddress => Sender?.Address;
        public string SenderName => Sender?.Name;
        public string SenderEmailType => Sender?.AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry ? "EX" : "SMTP";
        public string HTMLBody { get; set; } = string.Empty;
        public DateTime SentOn { get; set; } = new DateTime(4501, 1, 1);
        public DateTime ReceivedTime { get; set; } = new DateTime(4501, 1, 1);
        public bool Sent { get; set; }
        public int Size => (HTMLBody?.Length ?? 0) + (Body?.Length ?? 0) + (Subject?.Length ?? 0);
        public PropertyAccessor PropertyAccessor { get; }

        public string To { get => RecipientsOf(OlMailRecipientType.olTo); set => SetRecipients(OlMailRecipientType.olTo, value); }
        public string CC { get => RecipientsOf(OlMailRecipientType.olCC); set => SetRecipients(OlMailRecipientType.olCC, value); }
        public string BCC { get => RecipientsOf(OlMailRecipientType.olBCC); set => SetRecipients(OlMailRecipientType.olBCC, value); }

        /// <summary>Writes the item, headers then body, to the named file.</summary>
        public void SaveAs(string path, object type = null)
        {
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

        public AddressEntry Organizer { get; set; }
        public bool ResponseRequested { get; set; }
        public OlResponseStatus ResponseStatus { get; set; }
        public string GlobalAppointmentID { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool AllDayEvent { get; set; }
        public string Location { get; set; }
        public string RequiredAttendees { get => RecipientsOf(OlMailRecipientType.olTo); set => SetRecipients(OlMailRecipientType.olTo, value); }

        public AddressEntry GetOrganizer() => Organizer;

        public void Display(object modal = null) => Application.Displayed.Add(this);
    }

    public class Recipient : ComObject
    {
        public Recipient(AddressEntry addressEntry)
        {
            AddressEntry = addressEntry;
        }

        public AddressEntry AddressEntry { get; }
        public int Type { get; set; } = (int)OlMailRecipientType.olTo;
        public string Address => AddressEntry.Address;
        public string Name => AddressEntry.Name;
    }

    public class Recipients : ComObject, IEnumerable
    {
        private readonly List<Recipient> _recipients = new List<Recipient>();

        public int Count => _recipients.Count;

        public Recipient this[int index] => _recipients[index - 1];

        public Recipient Add(string name)
        {
            var recipient = new Recipient(new AddressEntry(name, name));
            _recipients.Add(recipient);
            return recipient;
        }

        public void Add(Recipient recipient) => _recipients.Add(recipient);

        internal void RemoveAll(OlMailRecipientType type) => _recipients.RemoveAll(r => r.Type == (int)type);

        public IEnumerator GetEnumerator() => _recipients.ToList().GetEnumerator();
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

        public string Name { get; }
        /// <summary>For an Exchange user, its X500 address; PrimarySmtpAddress holds the mail address.</summary>
        public string Address { get; }
        public string PrimarySmtpAddress { get; set; }
        public OlAddressEntryUserType AddressEntryUserType { get; }
        public AddressEntries Members { get; }
        public PropertyAccessor PropertyAccessor { get; }

        public ExchangeUser GetExchangeUser()
            => AddressEntryUserType == OlAddressEntryUserType.olExchangeUserAddressEntry || AddressEntryUserType == OlAddressEntryUserType.olExchangeRemoteUserAddressEntry
                ? new ExchangeUser(Name, PrimarySmtpAddress) : null;

        public ExchangeDistributionList GetExchangeDistributionList()
            => AddressEntryUserType == OlAddressEntryUserType.olExchangeDistributionListAddressEntry ? new ExchangeDistributionList(Members) : null;
    }

    public class AddressEntries : ComObject, IEnumerable
    {
        private readonly List<AddressEntry> _entries = new List<AddressEntry>();

        public int Count => _entries.Count;

        public void Add(AddressEntry entry) => _entries.Add(entry);

        public IEnumerator GetEnumerator() => _entries.ToList().GetEnumerator();
    }

    public class ExchangeUser : ComObject
    {
        internal ExchangeUser(string name, string primarySmtpAddress)
        {
            Name = name;
            PrimarySmtpAddress = primarySmtpAddress;
        }

        public string Name { get; }
        public string PrimarySmtpAddress { get; }
    }

    public class ExchangeDistributionList : ComObject
    {
        internal ExchangeDistributionList(AddressEntries members)
        {
            Members = members;
        }

        public AddressEntries Members { get; }
    }

    public class PropertyAccessor : ComObject
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public dynamic GetProperty(string schemaName)
        {
            if (!_properties.TryGetValue(schemaName, out var value))
                throw new COMException($"The property \"{schemaName}\" is unknown or cannot be found.");
            return value;
        }

        public void SetProperty(string schemaName, object value) => _properties[schemaName] = value;
    }

    public class Selection : ComObject, IEnumerable
    {
        private readonly List<object> _items;

        public Selection(IEnumerable<object> items)
        {
            _items = items.ToList();
        }

        public int Count => _items.Count;

        public object this[int index] => _items[index - 1];

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Explorer : ComObject
    {
        public Explorer(MAPIFolder currentFolder)
        {
            CurrentFolder = currentFolder;
            Selection = new Selection(new object[0]);
        }

        public MAPIFolder CurrentFolder { get; private set; }
        public Selection Selection { get; private set; }
        public object ActiveInlineResponse { get; set; }
        public event ExplorerEvents_10_CloseEventHandler Close;
        public event ExplorerEvents_10_FolderSwitchEventHandler FolderSwitch;
        public event ExplorerEvents_10_SelectionChangeEventHandler SelectionChange;

        public void SwitchFolder(MAPIFolder folder)
        {
            CurrentFolder = folder;
            FolderSwitch?.Invoke();
        }

        public void Select(IEnumerable<object> items)
        {
            Selection = new Selection(items);
            SelectionChange?.Invoke();
        }

        public void RaiseClose() => Close?.Invoke();
    }

    public class Explorers : ComObject, IEnumerable
    {
        private readonly List<Explorer> _explorers = new List<Explorer>();

        public event ExplorersEvents_NewExplorerEventHandler NewExplorer;

        public int Count => _explorers.Count;

        public Explorer this[int index] => _explorers[index - 1];

        public void Add(Explorer explorer)
        {
            _explorers.Add(explorer);
            NewExplorer?.Invoke(explorer);
        }

        public IEnumerator GetEnumerator() => _explorers.ToList().GetEnumerator();
    }

    public class Inspector : ComObject
    {
        public Inspector(object currentItem)
        {
            CurrentItem = currentItem;
        }

        public object CurrentItem { get; }
        public event InspectorEvents_10_CloseEventHandler Close;

        public void RaiseClose() => Close?.Invoke();
    }

    public class Inspectors : ComObject, IEnumerable
    {
        private readonly List<Inspector> _inspectors = new List<Inspector>();

        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        public int Count => _inspectors.Count;

        public void Add(Inspector inspector)
        {
            _inspectors.Add(inspector);
            NewInspector?.Invoke(inspector);
        }

        public IEnumerator GetEnumerator() => _inspectors.ToList().GetEnumerator();
    }

    /// <summary>Named by the add-in's inspector wrapper; Outlook's contact item.</summary>
    public class ContactItem : OutlookItem
    {
        public ContactItem(Application application) : base(application) { }
    }
}
