using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using BatchLayoutGeneratorPro.Infrastructure;
using BatchLayoutGeneratorPro.Models;

namespace BatchLayoutGeneratorPro.ViewModels
{
    /// <summary>
    /// ViewModel for the Assembly Picker dialog.
    /// Lets the user pick one or more LayoutAssembly definitions to insert
    /// at the cursor on the current paper-space layout.
    /// </summary>
    public sealed class AssemblyPickerViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // ------------------------------------------------------------------ //
        //  Events — view subscribes; request close signals dialog dismissal    //
        // ------------------------------------------------------------------ //

        /// <summary>Raised to request dialog dismissal with a result.</summary>
        public event EventHandler<bool>? RequestClose;

        private void CloseWith(bool result)
        {
            RequestClose?.Invoke(this, result);
        }

        // ------------------------------------------------------------------ //
        //  Bindable collections & properties                                   //
        // ------------------------------------------------------------------ //

        /// <summary>All available assemblies, loaded from the drawing database.</summary>
        public ObservableCollection<LayoutAssembly> Assemblies { get; }

        /// <summary>
        /// After a successful picker close, holds the selected assemblies.
        /// The view reads this after the dialog closes.
        /// Null if the user cancelled.
        /// </summary>
        public IReadOnlyList<LayoutAssembly>? ConfirmedAssemblies { get; private set; }

        // ------------------------------------------------------------------ //
        //  Commands                                                            //
        // ------------------------------------------------------------------ //

        /// <summary>Confirms selection and closes with Result=true.</summary>
        public ICommand InsertCommand { get; }

        /// <summary>Closes the dialog with Result=false.</summary>
        public ICommand CancelCommand { get; }

        // ------------------------------------------------------------------ //
        //  Constructor                                                         //
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Initialises the picker with the pre-loaded assembly list.
        /// </summary>
        public AssemblyPickerViewModel(IEnumerable<LayoutAssembly> assemblies)
        {
            if (assemblies == null) throw new ArgumentNullException(nameof(assemblies));
            // The input is copied, so later changes to the caller's sequence do not affect the
            // picker.
            Assemblies = new ObservableCollection<LayoutAssembly>(assemblies);

            InsertCommand = new RelayCommand(ExecuteInsert, CanExecuteInsert);
            CancelCommand = new RelayCommand(_ => CloseWith(false));
        }

        // ------------------------------------------------------------------ //
        //  Command implementations                                              //
        // ------------------------------------------------------------------ //

        private static bool CanExecuteInsert(object parameter)
        {
            // The parameter is expected to be ListBox.SelectedItems. Anything else, including
            // null, keeps Insert disabled.
            if (!(parameter is System.Collections.IList selectedItems))
                return false;
            return selectedItems.Count > 0;
        }

        private void ExecuteInsert(object parameter)
        {
            if (!(parameter is System.Collections.IList selectedItems))
                return;
            if (selectedItems.Count == 0)
                return;

            // Convert the IList (from ListBox.SelectedItems) to our typed list
            var selected = selectedItems.OfType<LayoutAssembly>().ToList();
            if (selected.Count == 0)
                return;

            // This is set only on a confirmed insert. On cancel it stays null, which callers use
            // to tell the two apart.
            ConfirmedAssemblies = selected;
            CloseWith(true);
        }
    }
}
