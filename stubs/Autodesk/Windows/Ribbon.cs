// Stand-in for the CAD host's API: the ribbon (plain objects holding what the plug-in sets; nothing is shown).
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Text { get; set; } = "";
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        public RibbonButton() { }
        public Orientation Orientation { get; set; }
    }

    public class RibbonPanelBreak : RibbonItem { public RibbonPanelBreak() { } }

    public class RibbonRowBreak : RibbonItem { public RibbonRowBreak() { } }

    public class RibbonPanelSource
    {
        public RibbonPanelSource() { }
        public string Title { get; set; } = "";
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public class RibbonPanel
    {
        public RibbonPanel() { }
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonTab
    {
        public RibbonTab() { }
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public class RibbonControl
    {
        internal RibbonControl() { }
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
    }

    /// <summary>
    /// This stub builds the ribbon at once, with only the add-ins tab, and never shows it. In
    /// AutoCAD, ComponentManager.Ribbon is null until the ribbon has been loaded.
    /// </summary>
    public static class ComponentManager
    {
        /// <summary>The host's ribbon, with its add-ins tab.</summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl { Tabs = { new RibbonTab { Id = "CIVIL.ID_Civil3DAddins", Title = "Add-ins" } } };
    }
}
