/*
 * Holds the ribbon's state: two ribbon controls, a log, a database combo wrapper and seven
 * settable command properties, each null until something assigns it.
 */
using System.Windows.Input;

namespace ActOutlookAddIn
{
    /// <summary>
    /// The ribbon's own half: the fields and commands that ActRibbon.Designer.cs uses.
    /// </summary>
    partial class ActRibbon
    {
        /// <summary>
        /// nameof yields the class name as a compile-time constant, so renaming the class keeps
        /// this value in step.
        /// </summary>
        private const string TypeName = nameof(ActRibbon);

        private Microsoft.Office.Tools.Ribbon.RibbonLabel lblSelectDatabase;
        private Microsoft.Office.Tools.Ribbon.RibbonButton btnInformation;
        private Act.WebAPI.ILogSupport _log;
        private Commands.DatabaseComboWrapper _dbWrapper;

        public ICommand ShowAddressBookCommand { get; set; }
        public ICommand ShowMoreCommand { get; set; }
        public ICommand CreateOutlookAppointment { get; set; }
        public ICommand ChangePreferencesCommand { get; set; }
        public ICommand ShowInformationCommand { get; set; }
        public ICommand CreateContactCommand { get; set; }
        public ICommand SynchronizeNowCommand { get; set; }
    }
}
