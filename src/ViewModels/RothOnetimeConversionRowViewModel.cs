using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// One row of the one-time conversions grid: a single conversion in a fixed year and
/// amount. Year and Conversion Amount are nullable; a row with neither set is an
/// untouched placeholder that maps to no model.
/// </summary>
public sealed partial class RothOnetimeConversionRowViewModel : ObservableObject
{
    private int? _year;
    private decimal? _conversionAmount;
    private decimal _taxFromConversionPercent;

    public int? Year
    {
        get => _year;
        set
        {
            // Year feeds HasContent, so its change is raised too, letting the section refresh
            // delete enablement.
            if (SetProperty(ref _year, value))
            {
                OnPropertyChanged(nameof(HasContent));
            }
        }
    }

    public decimal? ConversionAmount
    {
        get => _conversionAmount;
        set
        {
            if (SetProperty(ref _conversionAmount, value))
            {
                OnPropertyChanged(nameof(HasContent));
            }
        }
    }

    public decimal TaxFromConversionPercent
    {
        get => _taxFromConversionPercent;
        // Clamped to 0–100 before comparing and storing. For example, 120 is stored as 100 and -5
        // as 0.
        set => SetProperty(ref _taxFromConversionPercent, Math.Clamp(value, 0m, 100m));
    }

    /// <summary>
    /// Assigns through the setters, so loaded percents get the same clamp.
    /// </summary>
    public static RothOnetimeConversionRowViewModel FromModel(RothOnetimeConversionInfo model)
        => new()
        {
            Year = model.Year,
            ConversionAmount = model.ConversionAmount,
            TaxFromConversionPercent = model.TaxFromConversionPercent,
        };

    public RothOnetimeConversionInfo ToModel()
        => new()
        {
            Year = Year,
            ConversionAmount = ConversionAmount,
            TaxFromConversionPercent = TaxFromConversionPercent,
        };
}
