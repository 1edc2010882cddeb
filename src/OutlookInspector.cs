/*
 * Wraps one Outlook Inspector window, captures its item, and passes on ribbon refresh requests the
 * same way the explorer wrapper does. The constructor casts the inspector's current item once,
 * hooks the Close event and subscribes its own InvalidateControl handler, so
 * RaiseInvalidateControl ends in the ribbon's InvalidateControl for the given id.
 */
using Act.WebAPI;
using ActOutlookAddIn.Services;
using Microsoft.Office.Interop.Outlook;
using System;

namespace ActOutlookAddIn
{
    public class OutlookInspector
    {
        private const string LOG_SOURCE = "OutlookInspector";
        private ILogSupport _log = ServiceContainer.Current.Get<ILogSupport>();
        private Inspector m_Inspector;
        private readonly MailItem m_Mail;
        private readonly AppointmentItem m_Appointment;
        private readonly ContactItem m_Contact;
        private readonly ContactItem m_Task;

        public event EventHandler Close;
        public event EventHandler<InvalidateEventArgs> InvalidateControl;

        public OutlookInspector(Inspector inspector)
        {
            m_Inspector = inspector;
            // The item is read only here. Each cast yields null for an item of another kind, and a
            // later change of the inspector's item is not reflected in these fields.
            m_Mail = inspector.CurrentItem as MailItem;
            m_Appointment = inspector.CurrentItem as AppointmentItem;
            m_Contact = inspector.CurrentItem as ContactItem;
            m_Inspector.Close += OutlookInspector_Close;
            InvalidateControl += OutlookInspector_InvalidateControl;
        }

        /// <summary>
        /// Detaches the COM Close handler before raising Close, so Outlook no longer calls into
        /// this wrapper once the window is gone.
        /// </summary>
        void OutlookInspector_Close()
        {
            m_Inspector.Close -= OutlookInspector_Close;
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
            /// Looked up from the global ribbon at each access; it is null when the Act ribbon is
            /// not loaded, which turns the refresh into a no-op.
            /// </summary>
            public Microsoft.Office.Core.IRibbonUI RibbonUI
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

        void OutlookInspector_InvalidateControl(object sender, InvalidateEventArgs e)
        {
            OutlookInspector oInsp = null;

            try
            {
                _log.LogDebug($">>OutlookInspector_InvalidateControl({ e.ControlID})");

                // A sender of another type throws here; the exception is only logged and the
                // ribbon is not refreshed.
                oInsp = (OutlookInspector)sender;

                _log.LogDebug($"OutlookInspector_InvalidateControl({ oInsp?.GetHashCode()}): {e.ControlID}");

                e?.RibbonUI?.InvalidateControl(e.ControlID);

                _log.LogDebug($"<<OutlookInspector_InvalidateControl({ oInsp?.GetHashCode()})");
            }
            catch (Exception exc)
            {
                _log.LogDebug($"!!! OutlookInspector_InvalidateControl: {exc.Message}");
            }
            finally
            {
                oInsp = null;
            }
        }

        /// <summary>
        /// Raises InvalidateControl for all subscribers; exceptions from any handler are logged and
        /// not rethrown.
        /// </summary>
        public void RaiseInvalidateControl(string controlID)
        {
            try
            {
                _log.LogDebug($">>OutlookInspector.RaiseInvalidateControl({m_Inspector.GetHashCode()}): {controlID}");

                InvalidateControl?.Invoke(this, new InvalidateEventArgs(controlID));

                _log.LogDebug($"<<OutlookInspector.RaiseInvalidateControl({ m_Inspector.GetHashCode()})");
            }
            catch (Exception exc)
            {
                _log.LogDebug($"!!! OutlookInspector.RaiseInvalidateControl: {exc.Message}");
            }
        }

        internal Inspector Inspector
        {
            get
            {
                return m_Inspector;
            }
        }

    }
}
