/*
 * Sorts Outlook recipients into Act contacts that match by email address and recipients that have
 * no matching contact. Each recipient is looked up through the active database's contact service.
 * Depending on createMissing, an unmatched recipient either becomes a new contact in the database
 * or is kept as an unsaved contact built from the recipient.
 */
using Act.WebAPI;
using Act.WebAPI.Contracts;
using ActOutlookAddIn.Services;
using static ActOutlookAddIn.OutlookApplication;
using System.Collections.Generic;

namespace ActOutlookAddIn
{
    public class ContactMatchLists
    {
        public List<Contact> Matched { get; }
        public List<Contact> UnMatched { get; }

        public ContactMatchLists()
        {
            Matched = new List<Contact>();
            UnMatched = new List<Contact>();
        }

        public ContactMatchLists(RecipientInfoList recipients, bool createMissing) : this()
        {
            foreach (var recipient in recipients)
            {
                SearchForMatches(recipient, createMissing);
            }
        }

        /// <summary>
        /// Blocks on each service call with .Result. Example: a recipient with no match and
        /// createMissing false lands in UnMatched with its email and display name. With
        /// createMissing true, the same contact is added to the database, takes the returned Id and
        /// lands in Matched. When one address matches several contacts, all of them go to Matched.
        /// </summary>
        public void SearchForMatches(RecipientInfo mailContact, bool createMissing = false)
        {
            ILogSupport logger = ServiceContainer.Logger;
            ActDatabase db = ServiceContainer.Current.Get<IActDatabaseService>().ActiveDatabase;
            IContactService contactService = db.Contacts;
            List<string> emailFields = contactService.EmailFields().Result;

            // search via emailAddress
            logger.LogDebug($"QuickAttachToContacts_Click * Search for Existing Contacts");
            List<Contact> contacts = contactService.GetContactFromEmail(mailContact.EmailAddress, emailFields).Result;

            if (contacts == null || contacts.Count == 0)
            {
                Contact newContact = new Contact()
                {
                    EmailAddress = mailContact.EmailAddress,
                    FullName = mailContact.DisplayName
                };
                if (createMissing)
                {
                    contacts = new List<Contact>();
                    newContact.Id = contactService.AddContact(newContact).Result;
                    contacts.Add(newContact);
                }
                else
                {
                    this.UnMatched.Add(newContact);
                }
            }

            if (contacts != null && contacts.Count > 0)
            {
                this.Matched.AddRange(contacts);
            }
        }
    }
}
