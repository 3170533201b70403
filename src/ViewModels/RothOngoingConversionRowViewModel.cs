using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// One row of the ongoing conversions grid: same conversion in each year over a
/// range. Start Year, N. of Years, and Conversion Amount are nullable; a row with
/// all three unset is an untouched placeholder that maps to no model.
/// </summary>
public sealed class RothOngoingConversionRowViewModel : ObservableObject
{
    private int? _startYear;
    /// <summary>
    /// Starts at 1, the first N. of Years option. HasContent treats 1 as untouched, so a new row
    /// stays a placeholder.
    /// </summary>
    private int? _numberOfYears = 1;
    private decimal? _conversionAmount;
    private decimal _taxFromConversionPercent;

    public int? StartYear
    {
        get => _startYear;
        set
        {
            if (SetProperty(ref _startYear, value))
            {
                OnPropertyChanged(nameof(HasContent));
            }
        }
    }

    public int? NumberOfYears
    {
        get => _numberOfYears;
        set
        {
            // Raises HasContent on every change, though only a move across 1 can change it. A null
            // count leaves HasContent false.
            if (SetProperty(ref _numberOfYears, value))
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
        // Clamped to 0–100. For example, 150 is stored as 100.
        set => SetProperty(ref _taxFromConversionPercent, Math.Clamp(value, 0m, 100m));
    }

    /// <summary>
    /// True when the row holds any real data beyond the default N. of Years; decides
    /// whether the row is saved and whether the delete button is enabled.
    /// </summary>
    public bool HasContent => StartYear != null || ConversionAmount != null || NumberOfYears > 1;

    public static RothOngoingConversionRowViewModel FromModel(RothOngoingConversionInfo model)
        => new()
        {
            StartYear = model.StartYear,
            NumberOfYears = model.NumberOfYears is >= 1 ? model.NumberOfYears : 1,
            ConversionAmount = model.ConversionAmount,
            TaxFromConversionPercent = model.TaxFromConversionPercent,
        };

    public RothOngoingConversionInfo ToModel()
        => new()
        {
            StartYear = StartYear,
            NumberOfYears = NumberOfYears is >= 1 ? NumberOfYears : 1,
            ConversionAmount = ConversionAmount,
            TaxFromConversionPercent = TaxFromConversionPercent,
        };
}
