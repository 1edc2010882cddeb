/*
 * Wraps one Outlook Explorer window, logs its folder-switch and selection-change events, and
 * passes on ribbon refresh requests for it. The constructor hooks the COM events and also
 * subscribes its own InvalidateControl handler, so RaiseInvalidateControl goes through that event
 * to the shared ribbon's InvalidateControl for a given control id. When Outlook closes the window,
 * the COM handlers are detached and Close is raised for whoever tracks these wrappers.
 */
using Act.WebAPI;
using ActOutlookAddIn.Services;
using Microsoft.Office.Interop.Outlook;
using System;

namespace ActOutlookAddIn
{
    public class OutlookExplorer
    {
        private const string LOG_SOURCE = "OutlookExplorer";
        private ILogSupport _log = ServiceContainer.Current.Get<ILogSupport>();
        /// <summary>
        /// Holding the Explorer in a field keeps the object that the event subscriptions are
        /// attached to reachable for as long as this wrapper lives.
        /// </summary>
        private Explorer m_Explorer;

        public event EventHandler Close;
        public event EventHandler<InvalidateEventArgs> InvalidateControl;

        public OutlookExplorer(Explorer explorer)
        {
            m_Explorer = explorer;
            m_Explorer.FolderSwitch += OutlookExplorer_FolderSwitch;
            m_Explorer.SelectionChange += OutlookExplorer_SelectionChange;
            m_Explorer.Close += OutlookExplorer_Close;
            InvalidateControl += OutlookExplorer_InvalidateControl;
        }

        /// <summary>
        /// Detaches before raising Close, so listeners that drop this wrapper do not leave Outlook
        /// calling into it.
        /// </summary>
        void OutlookExplorer_Close()
        {
            m_Explorer.FolderSwitch -= OutlookExplorer_FolderSwitch;
            m_Explorer.SelectionChange -= OutlookExplorer_SelectionChange;
            m_Explorer.Close -= OutlookExplorer_Close;
            Close?.Invoke(this, EventArgs.Empty);
        }

        public class InvalidateEventArgs : EventArgs
        {
            private readonly string m_ControlID;

            public InvalidateEventArgs(string controlID)
            {
                m_ControlID = controlID;
            }

            /// <summary>
            /// Read from the global ribbon at each access, so it is null when the Act ribbon is not
            /// loaded, and every args instance sees the same ribbon.
            /// </summary>
            public Microsoft.Office.Core.IRibbonUI  RibbonUI
            {
                get
                {
                    return Globals.Ribbons.ActRibbon?.RibbonUI;
                }
            }

            public string ControlID
            {
                get
                {
                    return m_ControlID;
                }
            }
        }

        void OutlookExplorer_FolderSwitch()
        {
            try
            {
                // Diagnostic only; an exception, such as one from reading CurrentFolder, is logged
                // and swallowed so it does not propagate back into Outlook's event call.
                _log.LogDebug($">>OutlookExplorer_FolderSwitch({m_Explorer.GetHashCode()})");
                _log.LogDebug($"OutlookExplorer_FolderSwitch: CurrentFolder.Name = {m_Explorer.CurrentFolder.Name}");
                _log.LogDebug($"<<OutlookExplorer_FolderSwitch({m_Explorer.GetHashCode()})");
            }
            catch (Exception exc)
            {
                _log.LogDebug($"!!! OutlookExplorer_FolderSwitch: {exc.Message}");
            }
        }

        void OutlookExplorer_SelectionChange()
        {
            try
            {
                _log.LogDebug($">>OutlookExplorer_SelectionChange({m_Explorer.GetHashCode()})");
                _log.LogDebug($"OutlookExplorer_SelectionChange: Select.Count = {m_Explorer.Selection.Count}");
                _log.LogDebug($"<<OutlookExplorer_SelectionChange({m_Explorer.GetHashCode()})");
            }
            catch (Exception exc)
            {
                _log.LogDebug($"!!! OutlookExplorer_SelectionChange: {exc.Message}");
            }
        }

        void OutlookExplorer_InvalidateControl(object sender, InvalidateEventArgs e)
        {
            OutlookExplorer oExpl = null;

            try
            {
                _log.LogDebug($">>OutlookExplorer_InvalidateControl({ e.ControlID})");

                // A sender that is not an OutlookExplorer throws here and is only logged, so the
                // ribbon call is skipped.
                oExpl = (OutlookExplorer)sender;

                _log.LogDebug($"OutlookExplorer_InvalidateControl({oExpl?.GetHashCode()})");

                // Asks Office to re-query the ribbon callbacks for this control id; does nothing
                // when the ribbon is unavailable.
                e?.RibbonUI?.InvalidateControl(e.ControlID);


                _log.LogDebug($"<<OutlookExplorer_InvalidateControl({ e.ControlID})");
            }
            catch (Exception exc)
            {
                _log.LogDebug($"!!! OutlookExplorer_InvalidateControl: {exc.Message}");
            }
            finally
            {
                oExpl = null;
            }
        }

        /// <summary>
        /// Entry point for refreshing one ribbon control; every subscriber, including this object's
        /// own handler, receives the same control id.
        /// </summary>
        public void RaiseInvalidateControl(string controlID)
        {
            try
            {
                _log.LogDebug($">>OutlookExplorer_RaiseInvalidateControl({m_Explorer.GetHashCode()}): {controlID}");

                InvalidateControl?.Invoke(this, new InvalidateEventArgs(controlID));

                _log.LogDebug($"<<OutlookExplorer_RaiseInvalidateControl({m_Explorer.GetHashCode()})");
            }
            catch (Exception exc)
            {
                _log.LogDebug($"OutlookExplorer_RaiseInvalidateControl: {exc.Message}");
            }
        }

        public Explorer Explorer
        {
            get
            {
                return m_Explorer;
            }
        }

        public Folder CurrentFolder
        {
            get
            {
                return m_Explorer.CurrentFolder as Folder;
            }
        }

        internal Selection Selection
        {
            get
            {
                return m_Explorer.Selection;
            }
        }

    }
}
