// Stand-in for the AutoCAD .NET API (AutoCAD cannot be had here): the ribbon (AdWindows) as plain objects; nothing is drawn.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        // Trak je tu od začetka, zato se ItemInitialized ne sproži.
        public static RibbonControl Ribbon { get; } = new RibbonControl();

        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
    }

    public class RibbonItemEventArgs : EventArgs
    {
        internal RibbonItemEventArgs() { }
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonTabCollection : ObservableCollection<RibbonTab> { internal RibbonTabCollection() { } }
    public class RibbonPanelCollection : ObservableCollection<RibbonPanel> { internal RibbonPanelCollection() { } }
    public class RibbonItemCollection : ObservableCollection<RibbonItem> { internal RibbonItemCollection() { } }

    public class RibbonControl
    {
        internal RibbonControl() { }
        public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    public class RibbonTab
    {
        public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection();
        public string Id { get; set; }
        public string Title { get; set; }
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public string Id { get; set; }
    }

    public class RibbonPanelSource
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
        public string Id { get; set; }
        public string Title { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem() { }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public bool ShowImage { get; set; }
        public bool ShowText { get; set; }
        public object ToolTip { get; set; }
        public string Text { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        internal RibbonCommandItem() { }
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        // Shranjeno kot int: polje vrste Orientation bi ob nalaganju razreda zahtevalo WPF.
        private int _usmeritev;
        public System.Windows.Controls.Orientation Orientation
        {
            get => (System.Windows.Controls.Orientation)_usmeritev;
            set => _usmeritev = (int)value;
        }
    }

    public class RibbonSeparator : RibbonItem { }

    public class RibbonRowBreak : RibbonItem { }

    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }
}
