// Stand-in for the CAD host's ribbon (not the real product): plain objects holding tabs,
// panels and buttons, with no drawing. Images and orientations are kept as plain objects so
// that no class here has a field of a WPF type.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        private static RibbonControl _ribbon;

        /// <summary>The ribbon, or null until the host has made it.</summary>
        public static RibbonControl Ribbon => _ribbon;

        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        /// <summary>Makes a new, empty ribbon, as the host does at start-up or on a workspace change.</summary>
        public static RibbonControl CreateRibbon()
        {
            _ribbon = new RibbonControl();
            ItemInitialized?.Invoke(null, new RibbonItemEventArgs(null));
            return _ribbon;
        }
    }

    public sealed class RibbonItemEventArgs : EventArgs
    {
        public RibbonItemEventArgs(RibbonItem item) { Item = item; }
        public RibbonItem Item { get; }
    }

    public sealed class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new ObservableCollection<RibbonTab>();
        public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
        public void UpdateLayout() { }
    }

    public sealed class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsActive { get; set; }
        public ObservableCollection<RibbonPanel> Panels { get; } = new ObservableCollection<RibbonPanel>();
    }

    public sealed class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public class RibbonPanelSource
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public enum RibbonSplitButtonListStyle { Icon = 0, List = 1, Descriptive = 2 }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object Orientation { get; set; }
        public object ToolTip { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        /// <summary>Presses the button as a user would: runs its command handler with its parameter.</summary>
        public void Press()
        {
            if (CommandHandler != null && CommandHandler.CanExecute(CommandParameter)) CommandHandler.Execute(CommandParameter);
        }
    }

    public sealed class RibbonSplitButton : RibbonButton
    {
        public bool IsSplit { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; }
        public RibbonSplitButtonListStyle ListStyle { get; set; }
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public sealed class RibbonRowPanel : RibbonItem
    {
        public ObservableCollection<RibbonItem> Items { get; } = new ObservableCollection<RibbonItem>();
    }

    public sealed class RibbonRowBreak : RibbonItem { }

    public sealed class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
        public string Command { get; set; }
        public bool IsHelpEnabled { get; set; }
        public Uri HelpSource { get; set; }
    }
}
