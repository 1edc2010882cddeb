/*
 * Opens the Learn More address from the resources with Process.Start, which passes it to the
 * shell's default handler.
 */
using ActOutlookAddIn.Properties;
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace ActOutlookAddIn.Commands
{
    public class ShowLearnMoreCommand : ICommand
    {
        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            Process.Start(Resources.ActRibbon_LearnMoreURL);
        }
    }
}
