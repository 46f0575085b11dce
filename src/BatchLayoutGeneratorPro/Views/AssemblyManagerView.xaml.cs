/*
 * Hosts the Assembly Manager as a window that follows whichever AssemblyManagerViewModel is its
 * DataContext, and closes itself when that view model raises RequestClose.
 */
using System;
using System.Windows;
using BatchLayoutGeneratorPro.ViewModels;

namespace BatchLayoutGeneratorPro.Views
{
    /// <summary>
    /// Modal Assembly Manager over <see cref="AssemblyManagerViewModel"/>; closes when the view
    /// model raises RequestClose.
    /// </summary>
    public partial class AssemblyManagerView : Window
    {
        public AssemblyManagerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Unsubscribing from the previous view model stops a replaced view model from closing this
        /// window.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is AssemblyManagerViewModel oldVm) oldVm.RequestClose -= OnRequestClose;
            if (e.NewValue is AssemblyManagerViewModel newVm) newVm.RequestClose += OnRequestClose;
        }

        private void OnRequestClose(object sender, EventArgs e)
        {
            Close();
        }
    }
}
