/*
 * Supplies the dialog service inside ZwCAD: alerts use the host's alert dialog, and folder picking
 * uses a WinForms folder browser that is created and disposed on each call.
 */
using System.Windows.Forms;
using BatchLayoutGeneratorPro.Abstractions;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.ApplicationServices.Core;
using Application = ZwSoft.ZwCAD.ApplicationServices.Core.Application;

namespace BatchLayoutGeneratorPro.Hosting
{
    public sealed class ZwCadDialogService : IDialogService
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
                // A null, empty or whitespace initial path leaves the browser at its default
                // location.
                if (!string.IsNullOrWhiteSpace(initialPath))
                {
                    dialog.SelectedPath = initialPath;
                }
                // Any result other than OK, such as cancel, returns null.
                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
