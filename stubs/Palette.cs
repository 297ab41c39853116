// Stand-in for the CAD host (AutoCAD / Civil 3D .NET API): plain in-memory code, not the host itself.
using System;
using System.Windows.Media;

namespace Autodesk.AutoCAD.Windows;

[Flags]
public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

[Flags]
public enum PaletteSetStyles
{
    ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, NameEditable = 16,
    Snappable = 32, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128
}

public class Palette { internal Palette() { } }

// A palette window: its settings are kept, nothing is shown.
public class PaletteSet
{
    public PaletteSet(string name, Guid toolId) { }
    public bool Visible { get; set; }
    public System.Drawing.Size Size { get; set; } = new System.Drawing.Size(300, 600);
    public System.Drawing.Size MinimumSize { get; set; }
    public System.Drawing.Point Location { get; set; }
    public DockSides Dock { get; set; }
    public DockSides DockEnabled { get; set; }
    public PaletteSetStyles Style { get; set; }
    public Palette AddVisual(string name, Visual control) => new Palette();
}
