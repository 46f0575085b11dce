/*
 * Implements the dialog service with AutoCAD's alert dialog and a Windows Forms folder browser.
 */
using System.Windows.Forms;
using BatchLayoutGeneratorPro.Abstractions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Hosting
{
    public sealed class AcadDialogService : IDialogService
    {
        public void ShowAlert(string message)
        {
            Application.ShowAlertDialog(message);
        }

        public string PickFolder(string description, string initialPath = null)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = description;
                // A blank or whitespace initial path leaves the browser at its default start
                // folder.
                if (!string.IsNullOrWhiteSpace(initialPath))
                {
                    dialog.SelectedPath = initialPath;
                }

                // Returns null when the user cancels or closes the dialog, so callers must check
                // for null before using the path.
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
