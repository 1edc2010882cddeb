// Stand-in for Office's ribbon interface (Microsoft.Office.Core) and VSTO's ribbon designer types
// (Microsoft.Office.Tools.Ribbon), which cannot be had here: the controls that ActRibbon creates,
// with their state and events. The host stand-in shows them and raises their events.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;

namespace Microsoft.Office.Core
{
    public enum RibbonControlSize { RibbonControlSizeRegular = 0, RibbonControlSizeLarge = 1 }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }
}

namespace Microsoft.Office.Tools.Ribbon
{
    public enum RibbonControlIdType { Custom = 0, Office = 1 }

    public delegate void RibbonControlEventHandler(object sender, RibbonControlEventArgs e);
    public delegate void RibbonUIEventHandler(object sender, RibbonUIEventArgs e);

    public class RibbonControlEventArgs : EventArgs
    {
        public RibbonControlEventArgs(RibbonControl control)
        {
            Control = control;
        }

        public RibbonControl Control { get; }
    }

    public class RibbonUIEventArgs : EventArgs
    {
        public RibbonUIEventArgs(Microsoft.Office.Core.IRibbonUI ribbonUI)
        {
            RibbonUI = ribbonUI;
        }

        public Microsoft.Office.Core.IRibbonUI RibbonUI { get; }
    }

    public class RibbonControlId
    {
        public RibbonControlIdType ControlIdType { get; set; }
    }

    public abstract class RibbonComponent : Component
    {
        public string Name { get; set; }
        public object Tag { get; set; }
        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }
        public void PerformLayout() { }
    }

    public abstract class RibbonControl : RibbonComponent
    {
        public string Id => Name;
        public string Label { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public string SuperTip { get; set; }
        public string ScreenTip { get; set; }
    }

    public class RibbonTab : RibbonComponent
    {
        public RibbonControlId ControlId { get; } = new RibbonControlId();
        public Collection<RibbonGroup> Groups { get; } = new Collection<RibbonGroup>();
        public string Label { get; set; }
    }

    public class RibbonGroup : RibbonControl
    {
        public Collection<RibbonControl> Items { get; } = new Collection<RibbonControl>();
    }

    public class RibbonLabel : RibbonControl { }

    public class RibbonButton : RibbonControl
    {
        public Microsoft.Office.Core.RibbonControlSize ControlSize { get; set; }
        public Image Image { get; set; }
        public bool ShowImage { get; set; }
        public event RibbonControlEventHandler Click;

        /// <summary>
        /// PerformClick is not part of VSTO's RibbonButton. The host calls it to stand for a
        /// person's click, and it raises Click synchronously on the calling thread, with this
        /// button as both sender and e.Control.
        /// </summary>
        public void PerformClick() => Click?.Invoke(this, new RibbonControlEventArgs(this));
    }

    public class RibbonDropDownItem : RibbonComponent
    {
        public string Label { get; set; }
    }

    public class RibbonDropDown : RibbonControl
    {
        private RibbonDropDownItem _selectedItem;

        public Collection<RibbonDropDownItem> Items { get; } = new Collection<RibbonDropDownItem>();
        public bool ShowLabel { get; set; } = true;
        public string SizeString { get; set; }
        public event RibbonControlEventHandler SelectionChanged;

        /// <summary>Set by code, as in Office, it raises no event; a person's pick does.</summary>
        public RibbonDropDownItem SelectedItem
        {
            get => _selectedItem ?? (Items.Count > 0 ? Items[0] : null);
            set => _selectedItem = value;
        }

        /// <summary>
        /// Pick is likewise host-only and has no VSTO counterpart: it stores the item and then
        /// raises SelectionChanged, as a person's choice in Office would.
        /// </summary>
        public void Pick(RibbonDropDownItem item)
        {
            _selectedItem = item;
            SelectionChanged?.Invoke(this, new RibbonControlEventArgs(this));
        }
    }

    public class RibbonFactory
    {
        public RibbonTab CreateRibbonTab() => new RibbonTab();
        public RibbonGroup CreateRibbonGroup() => new RibbonGroup();
        public RibbonLabel CreateRibbonLabel() => new RibbonLabel();
        public RibbonButton CreateRibbonButton() => new RibbonButton();
        public RibbonDropDown CreateRibbonDropDown() => new RibbonDropDown();
        public RibbonDropDownItem CreateRibbonDropDownItem() => new RibbonDropDownItem();
    }

    public interface IRibbonExtension { }

    public class RibbonBase : Component, IRibbonExtension
    {
        public RibbonBase(RibbonFactory factory)
        {
            Factory = factory;
        }

        public RibbonFactory Factory { get; }
        public string Name { get; set; }
        public string RibbonType { get; set; }
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
        public Microsoft.Office.Core.IRibbonUI RibbonUI { get; private set; }
        public event RibbonUIEventHandler Load;

        public void SuspendLayout() { }
        public void ResumeLayout(bool performLayout) { }

        /// <summary>What Office does once the ribbon is shown.</summary>
        public void RaiseLoad(Microsoft.Office.Core.IRibbonUI ribbonUI)
        {
            RibbonUI = ribbonUI;
            Load?.Invoke(this, new RibbonUIEventArgs(ribbonUI));
        }
    }
}

namespace Microsoft.Office.Tools.Outlook
{
    using Microsoft.Office.Tools.Ribbon;

    public class Factory
    {
        private readonly RibbonFactory _ribbonFactory = new RibbonFactory();

        public RibbonFactory GetRibbonFactory() => _ribbonFactory;
    }

    /// <summary>
    /// VSTO's add-in base: the runtime hands it the Application, runs its start and asks it for
    /// its ribbons; at Outlook's end it runs its shutdown.
    /// </summary>
    public abstract class OutlookAddInBase
    {
        public Microsoft.Office.Interop.Outlook.Application Application { get; protected set; }
        public Factory Factory { get; } = new Factory();
        public event EventHandler Startup;
        public event EventHandler Shutdown;

        protected abstract void Initialize(Microsoft.Office.Interop.Outlook.Application application);

        protected virtual IRibbonExtension[] CreateRibbonObjects() => new IRibbonExtension[0];

        public void RunStartup(Microsoft.Office.Interop.Outlook.Application application)
        {
            Initialize(application);
            Startup?.Invoke(this, EventArgs.Empty);
        }

        public IRibbonExtension[] GetRibbons() => CreateRibbonObjects();

        public void RunShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);
    }
}
