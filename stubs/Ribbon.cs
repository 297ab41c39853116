// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows;

// The ribbon: compile-only. There is no ribbon here, so ComponentManager.Ribbon is null and ItemInitialized never fires.
public static class ComponentManager
{
    public static RibbonControl Ribbon => null;
    public static event EventHandler<RibbonItemEventArgs> ItemInitialized { add { } remove { } }
}

public class RibbonItemEventArgs : EventArgs { public RibbonItem Item { get; set; } }

public class RibbonControl
{
    public RibbonTabCollection Tabs { get; } = new RibbonTabCollection();
    public RibbonTab FindTab(string id) => Tabs.FirstOrDefault(t => t.Id == id);
}

public class RibbonTabCollection : Collection<RibbonTab> { }
public class RibbonPanelCollection : Collection<RibbonPanel> { }
public class RibbonItemCollection : Collection<RibbonItem> { }
public class RibbonTab { public string Id { get; set; } public string Title { get; set; } public RibbonPanelCollection Panels { get; } = new RibbonPanelCollection(); }
public class RibbonPanel { public RibbonPanelSource Source { get; set; } }
public class RibbonPanelSource { public string Id { get; set; } public string Title { get; set; } public RibbonItemCollection Items { get; } = new RibbonItemCollection(); }
public enum RibbonItemSize { Standard = 0, Large = 1 }

public class RibbonItem
{
    public string Id { get; set; }
    public string Text { get; set; }
    public bool ShowText { get; set; }
    public bool ShowImage { get; set; }
    public ImageSource Image { get; set; }
    public ImageSource LargeImage { get; set; }
    public RibbonItemSize Size { get; set; }
    public object ToolTip { get; set; }
}

public class RibbonCommandItem : RibbonItem { public ICommand CommandHandler { get; set; } public object CommandParameter { get; set; } }
public class RibbonButton : RibbonCommandItem { public Orientation Orientation { get; set; } }
public class RibbonToolTip { public string Title { get; set; } public object Content { get; set; } public object ExpandedContent { get; set; } }
