// Stand-in for WPF's PresentationFramework under Mono (not the real library): windows that open
// nothing and dialogs that answer at once, so that the plug-in's classes load and its non-UI code
// runs. Only the members the plug-in uses outside its XAML views; the controls below are empty so
// that the view classes, whose fields name them, can load (the views themselves can't be shown).
using System.Globalization;

namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
        public object DataContext { get; set; }
    }

    public class Window : FrameworkElement
    {
        /// <summary>Never raised: no window opens here.</summary>
        public event EventHandler Closed { add { } remove { } }

        /// <summary>No window can open here: the dialog reads as dismissed.</summary>
        public bool? ShowDialog() => null;
        public void Show() { }
        public void Close() { }
        public bool Activate() => false;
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

    public class UserControl : FrameworkElement { }

    // Types of the views' named elements.
    public class Button : FrameworkElement { }
    public class ComboBox : FrameworkElement { }
    public class DataGrid : FrameworkElement { }
    public class ListBox : FrameworkElement { }
    public class StackPanel : FrameworkElement { }
    public class TabControl : FrameworkElement { }
    public class TabItem : FrameworkElement { }
    public class TextBlock : FrameworkElement { }
    public class TextBox : FrameworkElement { }
}

namespace System.Windows.Documents
{
    public class Hyperlink : DependencyObject { }
    public class Run : DependencyObject { }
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
