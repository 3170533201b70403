/*
 * Maps a PasswordStrength value to a solid brush, one fixed color per level. A new brush is built
 * on each call, and converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using RetirementPlanner.Security;

namespace RetirementPlanner.Converters;

public sealed class PasswordStrengthToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not PasswordStrength strength)
            return Brushes.Gray;

        return strength switch
        {
            PasswordStrength.TooShort => new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)),
            PasswordStrength.Weak => new SolidColorBrush(Color.FromRgb(0xD3, 0x6B, 0x2A)),
            PasswordStrength.Fair => new SolidColorBrush(Color.FromRgb(0xC9, 0xA2, 0x27)),
            PasswordStrength.Strong => new SolidColorBrush(Color.FromRgb(0x2E, 0x8B, 0x57)),
            _ => new SolidColorBrush(Color.FromRgb(0x0F, 0x7A, 0x6B)),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
