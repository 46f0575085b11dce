using System;
using System.Windows;
using BatchLayoutGeneratorPro.ViewModels;

namespace BatchLayoutGeneratorPro.Views
{
    /// <summary>
    /// Modal settings dialog over <see cref="SettingsViewModel"/> (set as DataContext by the
    /// caller); closes when the view model raises RequestClose.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is SettingsViewModel oldVm) oldVm.RequestClose -= OnRequestClose;
            if (e.NewValue is SettingsViewModel newVm) newVm.RequestClose += OnRequestClose;
        }

        private void OnRequestClose(object sender, EventArgs e)
        {
            Close();
        }
    }
}
