/*
 * Creates an Act contact from the sender of the one mail item selected in the first Outlook
 * explorer. Execute prefills a NewContact dialog with the originator's address and display name.
 * On a pool thread it then shows that dialog on the dialog's own dispatcher. A confirmed contact
 * is added through the active database's Contacts service, and success or failure is reported as a
 * notification. The mail item's COM reference is released as Execute returns, without waiting for
 * that work.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Microsoft.Office.Interop.Outlook;
using Act.WebAPI.Contracts;
using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.Services;
using Task = System.Threading.Tasks.Task;
using Act.WebAPI;
using ActOutlookAddIn.Properties;

namespace ActOutlookAddIn.Commands
{
    public class CreateContactCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // Anything but one selected item is ignored; Selection is 1-based, so item 1 below is
            // the only one.
            if (OutlookApplication.ExplorerWindows[0].Selection.Count != 1)
                return;
            
            var log = ServiceContainer.Current.Get<ILogSupport>();

            // Any selected item that is not a MailItem gives null and ends the command without a
            // message.
            MailItem mailItem = OutlookApplication.ExplorerWindows[0].Selection[1] as MailItem;
            if (mailItem == null)
                return;
            OutlookApplication.MailItemData mailItemPayload = new OutlookApplication.MailItemData(mailItem);
            // The Contacts service of the database active at click time is captured here and used
            // later inside the task.
            var contactService = ServiceContainer.Current.Get<IActDatabaseService>().ActiveDatabase.Contacts;

            try
            {
                var newContact = new NewContact
                {
                    NewContact_EmailAddress = mailItemPayload.Originator.EmailAddress,
                    NewContact_ContactName = mailItemPayload.Originator.DisplayName,
                    Height = 580
                };

                // The dialog and the AddContact call run as fire-and-forget, so Execute returns at
                // once; their exceptions are logged when the task fails.
                _ = Task.Run(async () =>
                  {
                      // Stays false when the dialog is cancelled; if ShowDialog throws, the task
                      // faults and the continuation below logs it.
                      bool? dialogResult = false;
                      // Task.Run code runs on a pool thread, so the WPF dialog has to be shown
                      // through its own dispatcher. Awaiting the operation's Task waits until it
                      // closes.
                      await newContact.Dispatcher.BeginInvoke(new System.Action(() =>
                      {
                          dialogResult = newContact.ShowDialog(true);
                      })).Task;

                      if (dialogResult.GetValueOrDefault())
                      {
                          Contact contact = newContact.TheContact;
                          contact.Id = await contactService.AddContact(contact);

                          log.LogDebug($"CreateContact_Click * AddContact(<{contact.FullName}/{contact.EmailAddress}>)");

                          // With an id set, the message becomes ContactCreated followed by
                          // FullName; a null or empty id keeps the failure text.
                          string message = Resources.ActRibbon_FailContact;
                          if (!string.IsNullOrEmpty(contact.Id))
                          {
                              log.LogDebug($"CreateContact_Click * contact id: {contact.Id}");
                              message = Resources.ActRibbon_ContactCreated + contact.FullName;
                          }

                          // callout contact created
                          await newContact.Dispatcher.BeginInvoke(new System.Action(() =>
                            {
                                ServiceContainer.Notifications.ShowNotification("Create Contact", message);
                            }));
                      }
                  }).ContinueWith(t => log.LogError(t.Exception, "Execute"), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);

                log.LogDebug("<<CreateContact_Click");
            }
            catch (System.Exception e)
            {
                // Only failures thrown while building the dialog or starting the task reach here;
                // failures inside the task go to the continuation.
                log.LogError(e, "Execute");
            }
            finally
            {
                // Runs as soon as the task has been started, not when it ends; the task body never
                // touches mailItem.
                Marshal.ReleaseComObject(mailItem);
                mailItem = null;
            }
        }
    }
}
