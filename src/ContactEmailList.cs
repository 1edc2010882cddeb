/*
 * Collects email addresses from Outlook mail items into a list of strings and then lets the caller
 * drop the current user's own address. Addresses come from one message's sender and recipients,
 * from every mail item in an Outlook selection, or from an item's parsed data chosen by its
 * folder.
 */
using static ActOutlookAddIn.OutlookApplication;
using System.Collections.Generic;
using Microsoft.Office.Interop.Outlook;
using ActOutlookAddIn.Commands;

namespace ActOutlookAddIn
{
    public class ContactEmailList : List<string>
    {
        /// <see cref="OutlookApplication.MailItemData"/>
        public void AddFromMailItem(MailItem item)
        {
            var senderEmail = item.Sender.GetEmailAddress();
            if (!this.Contains(senderEmail)) this.Add(senderEmail);
            if (item.Recipients.Count > 0)
            {
                // Outlook collections are indexed from 1, so the loop runs from 1 to Count
                // inclusive. Empty recipient addresses are skipped, and addresses already in the
                // list are not added again.
                for (int j = 1; j < item.Recipients.Count + 1; j++)
                {
                    Microsoft.Office.Interop.Outlook.Recipient r = item.Recipients[j];
                    Microsoft.Office.Interop.Outlook.AddressEntry entry = r.AddressEntry;
                    var recipientEmail = entry.GetEmailAddress();
                    if (string.IsNullOrEmpty(recipientEmail)) continue;
                    if (!this.Contains(recipientEmail)) this.Add(recipientEmail);
                }
            }
        }

        /// <see cref="OutlookApplication.MailItemData"/>
        public void AddFromSelection(Selection selection)
        {
            for (int i = 1; i < selection.Count + 1; ++i)
            {
                // Items in the selection that are not mail items are skipped.
                if (!(selection[i] is MailItem)) continue;
                AddFromMailItem(selection[i] as MailItem);
            }
        }

        /// <see cref="OutlookApplication.MailItemData"/>
        public void AddFromRoot(MailItemData mailItemData)
        {
            // Inbox items add only the originator and Sent items add every recipient; other
            // folders add nothing. Unlike AddFromMailItem, these adds do not check for duplicates
            // or empty values.
            switch (mailItemData.MailItemRootFolder)
            {
                case MailItemRootFolder.Inbox:
                    Add(mailItemData.Originator.EmailAddress);
                    break;

                case MailItemRootFolder.Sent:
                    foreach (RecipientInfo recipient in mailItemData.All)
                    {
                        Add(recipient.EmailAddress);
                    }
                    break;
            }
        }

        /// <see cref="OutlookApplication.MailItemData"/>
        public void RemoveCurrentUser()
        {
            var curUser = OutlookApplication.GetCurrentOutlookUserEmail();
            // List.Remove drops only the first matching entry.
            if (this.Contains(curUser.EmailAddress))
            {
                this.Remove(curUser.EmailAddress);
            }
        }
    }
}
