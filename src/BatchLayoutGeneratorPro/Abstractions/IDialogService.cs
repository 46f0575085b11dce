/*
 * Declares the two dialog calls used: an alert and a folder picker.
 */
namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>Minimal modal-dialog abstraction.</summary>
    public interface IDialogService
    {
        void ShowAlert(string message);
        string PickFolder(string description, string initialPath = null);
    }
}
