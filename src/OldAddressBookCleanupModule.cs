/*
 * Finds a folder under the default Outlook Contacts folder whose name starts with the Act address
 * book name, and deletes it; a failed lookup is logged and treated as no folder.
 */
using Act.WebAPI;
using ActOutlookAddIn.Services;
using Microsoft.Office.Interop.Outlook;
using System;
using System.Linq;

namespace ActOutlookAddIn
{
    public class OldAddressBookCleanupModule
    {
        const string ActAddressBook = "Act! Address Book";

        public void DoCleanup()
        {
            Folder addressBookFolder = AddressBookFolder;

            if (addressBookFolder == null)
            {
                return;
            }

            // Exceptions from Delete are not caught here and reach the caller.
            addressBookFolder.Delete();
        }

        public Folder AddressBookFolder
        {
            get
            {
                try
                {
                    Folder contactsFolder = Globals.ThisAddIn.outlookApplicationWrapper.Session.GetDefaultFolder(OlDefaultFolders.olFolderContacts) as Folder;

                    Folders folders = contactsFolder?.Folders;

                    // Prefix match, so names with a suffix also match; only the first such folder
                    // is returned and deleted per call.
                    Folder addressBookFolder = folders?.Cast<Folder>().FirstOrDefault(f => f.Name.StartsWith(ActAddressBook));

                    return addressBookFolder;
                }
                catch (Exception exc)
                {
                    ServiceContainer.Current.Get<ILogSupport>()?.LogError(exc, "AddressBookFolder");
                }

                return null;
            }
        }
    }
}
