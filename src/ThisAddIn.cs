using ActOutlookAddIn.Dialogs;
using ActOutlookAddIn.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace ActOutlookAddIn
{
    /// <summary>
    /// The class that the host loads: it joins the add-in to Outlook at start, connects the
    /// primary database and hands the host its ribbon.
    /// </summary>
    public partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        internal OutlookApplication outlookApplicationWrapper;
        private AddinAPIHelper _addinApiHelper;

        protected override void Initialize(Outlook.Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
            Globals.Factory = Factory;
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            ServiceContainer.Current.RegisterInstance<Act.WebAPI.ILogSupport>(new LogSupport());
            outlookApplicationWrapper = new OutlookApplication(Application);
            _addinApiHelper = new AddinAPIHelper();

            if (_addinApiHelper.PrimaryContainer != null && _addinApiHelper.IsConfigurationSetup())
                _ = _addinApiHelper.PrepareApi(TaskScheduler.FromCurrentSynchronizationContext(), Dispatcher.CurrentDispatcher);
            else
                ShowRelog();
        }

        /// <summary>
        /// No database is set up: the relog window. It is a WPF window, so it stays in its own
        /// method.
        /// </summary>
        private static void ShowRelog()
        {
            new PasswordForm().ShowDialog();
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            _addinApiHelper?.Shutdown();
        }

        protected override Microsoft.Office.Tools.Ribbon.IRibbonExtension[] CreateRibbonObjects()
        {
            Globals.Ribbons.ActRibbon = new ActRibbon();
            return new Microsoft.Office.Tools.Ribbon.IRibbonExtension[] { Globals.Ribbons.ActRibbon };
        }
    }

    internal sealed partial class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }

        internal static Microsoft.Office.Tools.Outlook.Factory Factory { get; set; }

        internal static ThisRibbonCollection Ribbons { get; } = new ThisRibbonCollection();
    }

    internal sealed partial class ThisRibbonCollection
    {
        internal ActRibbon ActRibbon { get; set; }
    }
}
