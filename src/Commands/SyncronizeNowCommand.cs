/*
 * Starts an Outlook sync through AddinISPAHelper with the Windows provider type. The ribbon's
 * Synchronize Now button is off while StartSync is called. Errors are logged, not rethrown.
 */
using ActOutlookAddIn.Services;
using Act.WebAPI;
using System;
using System.Windows.Input;

namespace ActOutlookAddIn.Commands
{
    public class SyncronizeNowCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            var log = ServiceContainer.Current.Get<ILogSupport>(); 
            IActRibbon activeRibbon = parameter as IActRibbon;
            try
            {
                LogHelper.LogBegin();

                // Button state changes only when the parameter is an IActRibbon; the sync runs
                // either way.
                if (activeRibbon != null)
                    activeRibbon.SynchronizeNowEnabled = false;

                AddinISPAHelper ispahelper = new AddinISPAHelper(AddinISPAHelper.ServiceProviderType.Windows);
                ispahelper.StartSync(AddinISPAHelper.SyncRequestType.Outlook);

                // Skipped when StartSync throws; only the error is logged then.
                LogHelper.LogEnd();
            }
            catch (Exception e)
            {
                log.LogError(e, "Execute");
            }
            finally
            {
                // The button comes back on whether or not the sync could be started.
                if (activeRibbon != null)
                    activeRibbon.SynchronizeNowEnabled = true;
            }
        }
    }
}
