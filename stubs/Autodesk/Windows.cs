// Stand-in for AdWindows (Autodesk.Windows): the ribbon as plain objects holding what the add-in
// puts in them. Not the real API: only what the add-in calls.
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; set; }

        public static event EventHandler ItemInitialized;

        /// <summary>Raised by the host once its ribbon exists.</summary>
        public static void RaiseItemInitialized(object sender)
        {
            ItemInitialized?.Invoke(sender, EventArgs.Empty);
        }
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new Collection<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public Collection<RibbonPanel> Panels { get; } = new Collection<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonItem
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }

    public class RibbonButton : RibbonItem
    {
        public Orientation Orientation { get; set; }
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonRowPanel : RibbonItem
    {
        public bool IsTopJustified { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }

    public class RibbonRowBreak : RibbonItem
    {
    }

    public enum RibbonSplitButtonListStyle
    {
        Icon,
        IconText,
        List,
        Descriptive
    }

    public class RibbonSplitButton : RibbonButton
    {
        public bool IsSplit { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; }
        public RibbonSplitButtonListStyle ListStyle { get; set; }
        public RibbonItem Current { get; set; }
        public Collection<RibbonItem> Items { get; } = new Collection<RibbonItem>();
    }
}
