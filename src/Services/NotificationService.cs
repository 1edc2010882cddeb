using ActOutlookAddIn.Dialogs;
using System;
using System.Collections.Generic;
using System.Security.Policy;
using System.Windows.Forms;

namespace ActOutlookAddIn.Services
{
    /// <summary>
    /// Each toast is tracked by its Key until closed, so the form stays referenced while shown.
    /// </summary>
    public class NotificationService : INotificationService
    {
        public NotificationService()
        {
        }

        /// <summary>
        /// Show a toast style notification window.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="message"></param>
        public void ShowNotification(string title, string message)
        {
            // Setup this notification
            var toast = new ToastForm(title, message)
            {
                TopMost = true
            };
            // The Closed handler removes and disposes the form; without it entries would pile up
            // in the dictionary.
            toast.FormClosed += Form_FormClosed;

            // Add window to the notification list
            _notifications.Add(toast.Key, toast);

            // Show notification window(s)
            toast.ShowNotifications();
        }

        /// <summary>
        /// Add throws on a duplicate Key, so two live toasts must never share a Key.
        /// </summary>
        private readonly Dictionary<String, Form> _notifications = new Dictionary<string, Form>();

        /// <summary>
        /// When a toast notification window is closed, remove it from the notification list.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Form_FormClosed(object sender, FormClosedEventArgs e)
        {
            var form = sender as ToastForm;

            // If my toast is valid, remove it from notification list
            if (form == null) return;

            _notifications.Remove(form.Key);
            form.Dispose();
        }

        /// <summary>
        /// Only the latest failed-to-connect form is held; each form is disposed when it closes.
        /// </summary>
        private FailedToConnectMessageForm _unableToConnectForm;
        public void ShowUnableToConnectNotification()
        {
            _unableToConnectForm = new FailedToConnectMessageForm();
            _unableToConnectForm.Closed += UnableToConnectForm_Closed;
            _unableToConnectForm.Show();
        }

        private void UnableToConnectForm_Closed(object sender, EventArgs e)
        {
            var form = (FailedToConnectMessageForm)sender;
            form.Closed -= UnableToConnectForm_Closed;
            form.Dispose();
            if (_unableToConnectForm == form) _unableToConnectForm = null;
        }
    }
}
