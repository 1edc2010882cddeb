/*
 * Contract for the add-in ribbon: its database tooltip text, enable switches for the whole ribbon,
 * Synchronize Now and Preferences, the commands bound to its buttons, and the factory that creates
 * drop-down items.
 */
using ActOutlookAddIn.Annotations;
using Microsoft.Office.Tools.Ribbon;
using System.Runtime.CompilerServices;

namespace ActOutlookAddIn.Commands
{
    public interface IActRibbon
    {
        string DatabaseToolTip { get; }
        bool SynchronizeNowEnabled { get; set; }
        void SetPreferencesEnabled();
        System.Windows.Input.ICommand ShowAddressBookCommand { get; set; }
        System.Windows.Input.ICommand ShowMoreCommand { get; set; }
        System.Windows.Input.ICommand CreateOutlookAppointment { get; set; }
        System.Windows.Input.ICommand ChangePreferencesCommand { get; set; }
        System.Windows.Input.ICommand ShowInformationCommand { get; set; }   
        bool Enabled { get; set; }
        RibbonFactory RibbonFactory { get; }
    }
}
