/*
 * Shows the ribbon's database tooltip in an information message box titled with the add-in
 * caption. A parameter that is not an IActRibbon makes it do nothing.
 */
using ActOutlookAddIn.Properties;
using System;
using System.Windows;
using System.Windows.Input;

namespace ActOutlookAddIn.Commands
{
    public class ShowInformationCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            IActRibbon activeRibbon = parameter as IActRibbon;

            if (activeRibbon == null) return;

            MessageBox.Show(activeRibbon.DatabaseToolTip,
                            Resources.Caption_Title_ActForOutlook,
                            MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
