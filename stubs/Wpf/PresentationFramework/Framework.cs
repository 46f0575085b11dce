// Stand-in for WPF's PresentationFramework under Mono (not the real library): windows that open
// nothing and dialogs that answer at once, so that the plug-in's classes load and its non-UI code
// runs. Only the members the plug-in uses. The views can be constructed but show nothing: no XAML
// is loaded (Application.LoadComponent does nothing), so their named elements stay null and no
// handler named in the XAML is attached; the controls are plain holders of the values set on them.
using System.Collections;
using System.ComponentModel;
using System.Globalization;

namespace System.Windows
{
    public class Application
    {
        /// <summary>No XAML is loaded here: the component is left as its constructor made it.</summary>
        public static void LoadComponent(object component, Uri resourceLocator) { }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = DependencyProperty.Register(nameof(DataContext),
            typeof(object), typeof(FrameworkElement), new PropertyMetadata(null, (d, e) => ((FrameworkElement)d).DataContextChanged?.Invoke(d, e)));

        public object DataContext
        {
            get => GetValue(DataContextProperty);
            set => SetValue(DataContextProperty, value);
        }

        public event DependencyPropertyChangedEventHandler DataContextChanged;

        /// <summary>Nothing is laid out here: never loaded, and Loaded is never raised.</summary>
        public bool IsLoaded => false;
        public event RoutedEventHandler Loaded;

        /// <summary>No resources are loaded here.</summary>
        public object TryFindResource(object resourceKey) => null;
    }

    public static class SystemColors
    {
        public static Media.SolidColorBrush ControlTextBrush { get; } = new Media.SolidColorBrush(Media.Color.FromRgb(0, 0, 0));
    }

    public class Window : Controls.ContentControl
    {
        private bool _closed;

        public event CancelEventHandler Closing;
        public event EventHandler Closed;

        public bool? DialogResult { get; set; }

        /// <summary>No window can open here: the dialog reads as dismissed.</summary>
        public bool? ShowDialog() => null;
        public void Show() { }
        public bool Activate() => false;

        /// <summary>As for a window never shown: Closing (which may cancel), then Closed, once.</summary>
        public void Close()
        {
            if (_closed) return;
            var e = new CancelEventArgs();
            Closing?.Invoke(this, e);
            if (e.Cancel) return;
            _closed = true;
            Closed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>There is no element tree here: only a window is its own window.</summary>
        public static Window GetWindow(DependencyObject dependencyObject)
        {
            if (dependencyObject == null) throw new ArgumentNullException(nameof(dependencyObject));
            return dependencyObject as Window;
        }
    }

    public enum MessageBoxButton { OK = 0, OKCancel = 1, YesNoCancel = 3, YesNo = 4 }

    public enum MessageBoxImage
    {
        None = 0, Hand = 16, Stop = 16, Error = 16, Question = 32,
        Exclamation = 48, Warning = 48, Asterisk = 64, Information = 64
    }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    /// <summary>Writes the message to standard output and answers <see cref="NextResult"/>.</summary>
    public static class MessageBox
    {
        /// <summary>What every Show returns; a test sets it beforehand.</summary>
        public static MessageBoxResult NextResult { get; set; } = MessageBoxResult.None;

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button,
            MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            Console.Out.WriteLine($"[MessageBox] {caption}: {messageBoxText}");
            return NextResult;
        }

        public static MessageBoxResult Show(Window owner, string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
            => Show(messageBoxText, caption, button, icon, defaultResult);
    }
}

namespace System.Windows.Controls
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class Control : FrameworkElement { }
    public class ContentControl : Control { }
    public class HeaderedContentControl : ContentControl { }
    public class UserControl : ContentControl { }
    public class TabItem : HeaderedContentControl { }
    public class Panel : FrameworkElement { }
    public class StackPanel : Panel { }

    public class ItemsControl : Control
    {
        public IEnumerable ItemsSource { get; set; }
    }

    public class ComboBox : Primitives.Selector { }
    public class ListBox : Primitives.Selector { }
    public class TabControl : Primitives.Selector { }

    public class DataGrid : Primitives.MultiSelector
    {
        /// <summary>Nothing scrolls here.</summary>
        public void ScrollIntoView(object item) { }
    }

    public class Button : Primitives.ButtonBase { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = string.Empty;
        public Media.Brush Foreground { get; set; }
    }

    public class TextBox : Primitives.TextBoxBase
    {
        public string Text { get; set; } = string.Empty;
        public void Clear() => Text = string.Empty;
    }

    public class SelectionChangedEventArgs : RoutedEventArgs { }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class TextChangedEventArgs : RoutedEventArgs { }
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);
}

// No user acts here: the events of the controls below are never raised.
namespace System.Windows.Controls.Primitives
{
    public class Selector : ItemsControl
    {
        public object SelectedItem { get; set; }
        public event SelectionChangedEventHandler SelectionChanged;
    }

    public class MultiSelector : Selector
    {
        public IList SelectedItems { get; } = new ArrayList();
    }

    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
    }

    public class TextBoxBase : Control
    {
        public event TextChangedEventHandler TextChanged;
    }
}

namespace System.Windows.Documents
{
    public class Hyperlink : DependencyObject
    {
        public Uri NavigateUri { get; set; }
        public event Navigation.RequestNavigateEventHandler RequestNavigate;
    }

    public class Run : DependencyObject
    {
        public string Text { get; set; } = string.Empty;
    }
}

namespace System.Windows.Navigation
{
    public class RequestNavigateEventArgs : RoutedEventArgs
    {
        public Uri Uri { get; set; }
    }

    public delegate void RequestNavigateEventHandler(object sender, RequestNavigateEventArgs e);
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ValueConversionAttribute : Attribute
    {
        public ValueConversionAttribute(Type sourceType, Type targetType)
        {
            SourceType = sourceType;
            TargetType = targetType;
        }

        public Type SourceType { get; }
        public Type TargetType { get; }
    }
}

namespace Microsoft.Win32
{
    public abstract class CommonDialog
    {
        /// <summary>No dialog can open here: it reads as cancelled.</summary>
        public virtual bool? ShowDialog() => false;
    }

    public abstract class FileDialog : CommonDialog
    {
        public string FileName { get; set; } = string.Empty;
        public string Filter { get; set; } = string.Empty;
        public string InitialDirectory { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
    }

    public sealed class OpenFileDialog : FileDialog { }
}
