// Stand-in for small parts of the CAD host's API (not the real product): colours,
// transparency, font descriptors and the palette set window.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, Foreground = 197, None = 200 }

    public sealed class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public static Color FromColorIndex(ColorMethod method, short index) =>
            new Color(method, method == ColorMethod.ByLayer ? (short)256 : method == ColorMethod.ByBlock ? (short)0 : index);
        public override string ToString() => ColorIndex.ToString();
    }

    public struct Transparency
    {
        public Transparency(byte alpha) { Alpha = alpha; }
        public byte Alpha { get; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public struct FontDescriptor
    {
        /// <summary>
        /// The character set and pitch-and-family arguments are dropped in this stub, while
        /// AutoCAD's FontDescriptor keeps them as properties.
        /// </summary>
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace; Bold = bold; Italic = italic;
        }
        public string TypeFace { get; }
        public bool Bold { get; }
        public bool Italic { get; }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8, NameEditable = 16, Snappable = 32, ShowTabForSingle = 64, UsePaletteNameAsTitleForSingle = 128 }

    /// <summary>The host's dockable palette window: here it only keeps its state.</summary>
    public class PaletteSet : IDisposable
    {
        private bool _visible;

        /// <summary>
        /// The tool id is ignored here, while AutoCAD uses it to save and restore the palette set's
        /// placement between sessions.
        /// </summary>
        public PaletteSet(string name, Guid toolId) { Name = name; }

        public string Name { get; }
        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public bool IsDisposed { get; private set; }

        public bool Visible
        {
            get => _visible;
            set
            {
                if (IsDisposed) throw new ObjectDisposedException(Name);
                _visible = value;
            }
        }

        /// <summary>Adds a page hosting a WPF element; nothing is drawn here.</summary>
        public void AddVisual(string name, System.Windows.UIElement element) { }

        public void Dispose()
        {
            _visible = false;
            IsDisposed = true;
        }
    }
}
