/*
 * Builds the list of recipients that an email is attached to as history, chosen by the contacts
 * option, and can drop the current Outlook user from that list.
 */
using Act.WebAPI;
using ActOutlookAddIn.Services;
using System.Collections.Generic;
using System.Linq;

namespace ActOutlookAddIn
{
    public class RecipientInfoList : List<OutlookApplication.RecipientInfo>
    {
        public RecipientInfoList() : base()
        {
        }

        public RecipientInfoList(OutlookApplication.MailItemData mailItemData, HistoryContactsOption contactsToBeAttachedType, bool excludeMyRecordForContacts)
            : base()
        {
            switch (contactsToBeAttachedType)
            {
                case HistoryContactsOption.From:
                    {
                        // With From and exclusion both on, a mail in the Sent folder is taken to
                        // come from the user, so the list is left empty and the user is told why;
                        // the removal step below is then skipped.
                        if(excludeMyRecordForContacts == true)
                        {
                          if(  mailItemData.MailItemRootFolder == OutlookApplication.MailItemRootFolder.Sent)
                        {
                            ServiceContainer.Notifications.ShowNotification("Attach to Contact", Properties.Resources.ActRibbon_SenderExcluded);
                            return;
                        }
                        }
                        Add(mailItemData.Originator);
                        break;
                    }

                case HistoryContactsOption.To:
                    {
                        AddRange(mailItemData.To);
                        break;
                    }

                case HistoryContactsOption.CarbonCopy:
                    {
                        AddRange(mailItemData.CC);
                        break;
                    }

                // All adds the originator after the All collection; option values without a case
                // here add nothing.
                case HistoryContactsOption.All:
                    {
                        AddRange(mailItemData.All);
                        Add(mailItemData.Originator);
                        break;
                    }
            }

            if (excludeMyRecordForContacts)
            {
                ILogSupport log = ServiceContainer.Current.Get<ILogSupport>();
                log.LogDebug($"OutlookApplication_ItemSend: Removing {OutlookApplication.GetCurrentOutlookUserEmail().EmailAddress}");
                // Relies on RecipientInfo.Equals to match the user's entry;
                // GetCurrentOutlookUserEmail is called again for each element checked.
                RemoveAll(ri => ri.Equals(OutlookApplication.GetCurrentOutlookUserEmail()));
            }
        }
    }
}
