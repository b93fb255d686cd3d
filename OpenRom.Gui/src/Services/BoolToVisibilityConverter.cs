/*
 * Converts a bound value to Visibility for one-way WPF bindings; the parameter "invert" reverses
 * the result, and converting back is unsupported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace OpenRom.Gui.Services;

/// true → Visible, false → Collapsed. ConverterParameter="invert" flips it.
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true counts, so null, strings and any other type mean collapsed unless
        // inverted.
        var flag = value is true;
        if (parameter as string == "invert") flag = !flag;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
