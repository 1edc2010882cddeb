/*
 * Contract for showing a titled message and a fixed unable-to-connect notice.
 */
using ActOutlookAddIn.Properties;
using System.Windows;

namespace ActOutlookAddIn.Services
{
    public interface INotificationService
    {
        void ShowNotification(string title, string message);
        void ShowUnableToConnectNotification();
    }
}
