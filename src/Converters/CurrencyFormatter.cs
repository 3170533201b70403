/*
 * Formats an amount as currency with no decimal places, using the given or current culture, and
 * shows negatives in parentheses.
 */
using System.Globalization;

namespace RetirementPlanner.Converters;

public static class AccountingCurrency
{
    public static string Format(decimal amount, CultureInfo? culture = null)
    {
        var info = (NumberFormatInfo)(culture ?? CultureInfo.CurrentCulture).NumberFormat.Clone();
        info.CurrencyNegativePattern = 0;
        return amount.ToString("C0", info);
    }
}
