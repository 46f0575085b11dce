// Stand-in for WPF's PresentationCore under Mono (not the real library): plain data holders that
// let the plug-in's classes load and its icon code run; nothing is drawn. Only the members the
// plug-in uses, plus getters for what the constructors store (UIElement: the members the views'
// code uses, as plain values). Freezable, DependencyObject and Rect come from the WindowsBase
// stand-in (stubs/Wpf/WindowsBase).
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Media.Animation;

namespace System.Windows
{
    public class UIElement : DependencyObject
    {
        /// <summary>Nothing is ever shown here.</summary>
        public bool IsVisible => false;
        public bool IsEnabled { get; set; } = true;
        public Visibility Visibility { get; set; }

        /// <summary>No element takes the keyboard focus here: the focus events are never raised.</summary>
        public bool IsKeyboardFocusWithin => false;
        public event Input.KeyboardFocusChangedEventHandler GotKeyboardFocus;
        public event Input.KeyboardFocusChangedEventHandler LostKeyboardFocus;
    }

    public enum Visibility { Visible = 0, Hidden = 1, Collapsed = 2 }

    public class RoutedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
}

namespace System.Windows.Input
{
    public class KeyboardFocusChangedEventArgs : RoutedEventArgs { }

    public delegate void KeyboardFocusChangedEventHandler(object sender, KeyboardFocusChangedEventArgs e);

    public static class CommandManager
    {
        public static event EventHandler RequerySuggested;

        /// <summary>
        /// Raises RequerySuggested at once, on the calling thread, each time; WPF instead queues it
        /// on the dispatcher and raises it later, once per batch of calls, and holds its handlers
        /// only weakly.
        /// </summary>
        public static void InvalidateRequerySuggested() => RequerySuggested?.Invoke(null, EventArgs.Empty);
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>
    /// Base of the media classes, as in WPF. Their values live in plain fields rather than
    /// dependency properties, so CloneCore copies those fields too (Freezable values cloned).
    /// </summary>
    public abstract class Animatable : Freezable
    {
        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());

        protected override void CloneCore(Freezable sourceFreezable)
        {
            base.CloneCore(sourceFreezable);
            for (var t = GetType(); t != typeof(Animatable); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(this, f.GetValue(sourceFreezable) is Freezable value ? value.Clone() : f.GetValue(sourceFreezable));
        }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromRgb(byte r, byte g, byte b) => new Color { A = 255, R = r, G = g, B = b };
    }

    public enum PenLineCap { Flat = 0, Square = 1, Round = 2, Triangle = 3 }

    public enum PenLineJoin { Miter = 0, Bevel = 1, Round = 2 }

    public enum FillRule { EvenOdd = 0, Nonzero = 1 }

    public abstract class Brush : Animatable
    {
        public double Opacity { get; set; } = 1d;
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public static class Brushes
    {
        /// <summary>
        /// One shared, unfrozen instance, so changing its Opacity or Color changes it for every
        /// user; WPF's predefined brushes are frozen and throw if modified.
        /// </summary>
        public static SolidColorBrush Transparent { get; } = new SolidColorBrush(new Color { R = 255, G = 255, B = 255 });
    }

    public sealed class Pen : Animatable
    {
        public Pen() { }
        public Pen(Brush brush, double thickness) { Brush = brush; Thickness = thickness; }
        public Brush Brush { get; set; }
        public double Thickness { get; set; } = 1d;
        public PenLineCap StartLineCap { get; set; }
        public PenLineCap EndLineCap { get; set; }
        public PenLineCap DashCap { get; set; } = PenLineCap.Square;
        public PenLineJoin LineJoin { get; set; }
    }

    public abstract class Transform : Animatable { }

    public sealed class ScaleTransform : Transform
    {
        public ScaleTransform() : this(1d, 1d) { }
        public ScaleTransform(double scaleX, double scaleY) { ScaleX = scaleX; ScaleY = scaleY; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
    }

    public abstract class Geometry : Animatable
    {
        public Transform Transform { get; set; }

        /// <summary>Keeps the path text; it is not parsed.</summary>
        public static Geometry Parse(string source) => new StreamGeometry(source);

        public new Geometry Clone() => (Geometry)base.Clone();
    }

    /// <summary>What Geometry.Parse returns, as in WPF; ToString gives the path text back.</summary>
    public sealed class StreamGeometry : Geometry
    {
        private readonly string _path;
        public StreamGeometry() : this(string.Empty) { }
        internal StreamGeometry(string path) { _path = path ?? string.Empty; }
        public override string ToString() => _path;
    }

    public sealed class RectangleGeometry : Geometry
    {
        public RectangleGeometry() { }
        public RectangleGeometry(Rect rect) { Rect = rect; }
        public Rect Rect { get; set; }
    }

    public sealed class GeometryGroup : Geometry
    {
        public FillRule FillRule { get; set; }
        public GeometryCollection Children { get; set; } = new GeometryCollection();
    }

    public sealed class GeometryCollection : Animatable, IEnumerable<Geometry>
    {
        private readonly List<Geometry> _items = new List<Geometry>();
        public void Add(Geometry value) => _items.Add(value ?? throw new ArgumentNullException(nameof(value)));
        public int Count => _items.Count;
        public Geometry this[int index] => _items[index];
        public IEnumerator<Geometry> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Drawing : Animatable { }

    public sealed class GeometryDrawing : Drawing
    {
        public GeometryDrawing() { }
        public GeometryDrawing(Brush brush, Pen pen, Geometry geometry) { Brush = brush; Pen = pen; Geometry = geometry; }
        public Brush Brush { get; set; }
        public Pen Pen { get; set; }
        public Geometry Geometry { get; set; }
    }

    public sealed class DrawingGroup : Drawing
    {
        public DrawingCollection Children { get; set; } = new DrawingCollection();
        public Geometry ClipGeometry { get; set; }
    }

    public sealed class DrawingCollection : Animatable, IEnumerable<Drawing>
    {
        private readonly List<Drawing> _items = new List<Drawing>();
        public void Add(Drawing value) => _items.Add(value ?? throw new ArgumentNullException(nameof(value)));
        public int Count => _items.Count;
        public Drawing this[int index] => _items[index];
        public IEnumerator<Drawing> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ImageSource : Animatable { }

    public sealed class DrawingImage : ImageSource
    {
        public DrawingImage() { }
        public DrawingImage(Drawing drawing) { Drawing = drawing; }
        public Drawing Drawing { get; set; }
    }
}
