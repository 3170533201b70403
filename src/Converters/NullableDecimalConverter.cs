/*
 * Binds a nullable decimal to text. A decimal is shown with two decimals, and any other value is
 * shown as empty text. Going back, blank or whitespace text becomes null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RetirementPlanner.Converters;

public sealed class NullableDecimalConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not decimal amount)
            return string.Empty;
        return amount.ToString("0.00", culture ?? CultureInfo.CurrentCulture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var text = (value as string)?.Trim() ?? string.Empty;
        if (text.Length == 0)
            return null;
        if (!decimal.TryParse(text, NumberStyles.Number, culture ?? CultureInfo.CurrentCulture, out var number))
            return Binding.DoNothing;
        return number;
    }
}
