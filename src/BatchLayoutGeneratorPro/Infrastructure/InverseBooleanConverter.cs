using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BatchLayoutGeneratorPro.Models;

namespace BatchLayoutGeneratorPro.Infrastructure
{
    /// <summary>
    /// Converts Boolean values to their inverse (logical NOT).
    /// Used in XAML bindings to invert a boolean property.
    /// </summary>
    [ValueConversion(typeof(bool), typeof(bool))]
    public sealed class InverseBooleanConverter : IValueConverter
    {
        /// <summary>
        /// Converts TRUE to FALSE and vice versa.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b ? !b : true;

        /// <summary>
        /// Converts back using the same inverse logic.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool b ? !b : false;
    }
}
