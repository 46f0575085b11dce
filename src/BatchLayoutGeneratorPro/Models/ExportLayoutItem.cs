/*
 * Holds one row of a layout export list: the AutoCAD layout id, its name, an editable target file
 * name, a selection flag and a validation state with message. It raises PropertyChanged through
 * SetField only when a settable value actually changes, so a bound view can refresh.
 */
using System.ComponentModel; using System.Runtime.CompilerServices; using Autodesk.AutoCAD.DatabaseServices;
namespace BatchLayoutGeneratorPro.Models;
public sealed class ExportLayoutItem : INotifyPropertyChanged
{
    private string _exportFileName = string.Empty;
    private bool _isSelected = true;
    private bool _isValid = true;
    private string _errorMessage = string.Empty;

    public ExportLayoutItem(ObjectId layoutId, string originalLayoutName)
    {
        LayoutId = layoutId;
        // A null name becomes empty, and the export file name starts out equal to it until it is
        // edited.
        OriginalLayoutName = originalLayoutName ?? string.Empty;
        _exportFileName = OriginalLayoutName;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public ObjectId LayoutId { get; }
    public string OriginalLayoutName { get; }

    public string ExportFileName
    {
        get { return _exportFileName; }
        set { SetField(ref _exportFileName, value ?? string.Empty); }
    }

    public bool IsSelected
    {
        get { return _isSelected; }
        set { SetField(ref _isSelected, value); }
    }

    public bool IsValid
    {
        get { return _isValid; }
        set { SetField(ref _isValid, value); }
    }

    public string ErrorMessage
    {
        get { return _errorMessage; }
        set { SetField(ref _errorMessage, value ?? string.Empty); }
    }

    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // An unchanged value is a no-op: assigning the same text or flag raises no event and
        // returns false, and since null strings are first coerced to empty, setting null on an
        // empty field is silent too.
        if (Equals(field, value))
        {
            return false;
        }
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
