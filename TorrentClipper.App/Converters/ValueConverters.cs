/*
 * Two WPF converters that turn view-model values into Visibility. One shows an element only when
 * an integer page index equals the page number given as ConverterParameter. The other shows an
 * element only when the value is boolean true. Both are one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorrentClipper.App.Converters;

public sealed class PageIndexToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-int value, or a parameter that doesn't parse (including null), collapses the
        // element; e.g. value 2 with parameter "2" gives Visible, and value 2 with parameter "3"
        // gives Collapsed.
        if (value is int idx && int.TryParse(parameter?.ToString(), out int target))
        {
            return idx == target ? Visibility.Visible : Visibility.Collapsed;
        }
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, false or any non-bool value collapses.
        return value is true ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}
