/*
 * Edits the household-wide settings: the primary person, an optional spouse, and three rate
 * percentages held as text. Rate text is validated on each change into per-property errors.
 * IsValid combines those errors with the person editors' errors and skips the spouse when not
 * married. Load fills the editors and texts from a PlannerProfile, and Apply parses the texts
 * back, falling back to fixed defaults when one does not parse. Person-editor edits go straight to
 * RaiseDirtied, while the section's own setters go through MarkEdited, which _loading silences
 * during Load.
 */
using System.ComponentModel;
using System.Globalization;
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

public sealed class GeneralSectionViewModel : PlannerSectionViewModel
{
    private bool _isMarried;
    /// <summary>
    /// Initial texts; the same numbers are the fallbacks used in Apply.
    /// </summary>
    private string _averageAnnualInterestText = "4.5";
    private string _inflationText = "3.0";
    private string _socialSecurityColaText = "2.1";
    private bool _loading;

    public GeneralSectionViewModel() : base(
        title: "General",
        subtitle: "Household details",
        icon: "\uE77B")
    {
        Primary = new PersonEditorViewModel("Your details", isPrimary: true);
        Spouse = new PersonEditorViewModel("Spouse details", isPrimary: false);

        foreach (var editor in new[] { Primary, Spouse })
        {
            editor.Edited += (_, _) => RaiseDirtied();
            // An error change in either editor can flip IsValid, so IsValid is re-announced.
            editor.ErrorsChanged += OnEditorErrorsChanged;
        }
    }

    public PersonEditorViewModel Primary { get; }
    public PersonEditorViewModel Spouse { get; }

    public bool IsMarried
    {
        get => _isMarried;
        set
        {
            if (SetProperty(ref _isMarried, value))
            {
                // The spouse's fields are required only while married.
                Spouse.IsRequired = value;
                OnPropertyChanged(nameof(MaritalStatusCaption));
                OnPropertyChanged(nameof(IsValid));
                MarkEdited();
            }
        }
    }

    public string MaritalStatusCaption => IsMarried
        ? "Married — spouse details are included in every projection."
        : "Single — tick the box above if you are planning as a couple.";

    public string AverageAnnualInterestText
    {
        get => _averageAnnualInterestText;
        set
        {
            if (SetProperty(ref _averageAnnualInterestText, value))
            {
                ValidatePercent(value, nameof(AverageAnnualInterestText));
                MarkEdited();
            }
        }
    }

    public string InflationText
    {
        get => _inflationText;
        set
        {
            if (SetProperty(ref _inflationText, value))
            {
                ValidatePercent(value, nameof(InflationText));
                MarkEdited();
            }
        }
    }

    public string SocialSecurityColaText
    {
        get => _socialSecurityColaText;
        set
        {
            if (SetProperty(ref _socialSecurityColaText, value))
            {
                ValidatePercent(value, nameof(SocialSecurityColaText));
                MarkEdited();
            }
        }
    }

    /// <summary>
    /// HasErrors here is the section's own error state, filled by ValidatePercent through
    /// SetErrors.
    /// </summary>
    public override bool IsValid => Primary.HasErrors == false
        && (!IsMarried || Spouse.HasErrors == false)
        && HasErrors == false;

    public override void Load(PlannerProfile profile)
    {
        _loading = true;
        try
        {
            Primary.LoadFrom(profile.Primary);
            // Set before Spouse.LoadFrom, so Spouse.IsRequired is already updated when the spouse
            // data loads.
            IsMarried = profile.IsMarried;
            Spouse.LoadFrom(profile.Spouse);
            AverageAnnualInterestText = FormatPercent(profile.AverageAnnualInterestRatePercent);
            InflationText = FormatPercent(profile.InflationRatePercent);
            decimal socialSecurityColaPercent = profile.SocialSecurityColaPercent;
            // Profiles with a schema version below 9 that hold 0 get the 2.1 default. In newer
            // profiles, 0 is kept as given.
            if (profile.SchemaVersion < 9 &&
                socialSecurityColaPercent == 0m)
            {
                socialSecurityColaPercent = 2.1m;
            }
            SocialSecurityColaText = FormatPercent(socialSecurityColaPercent);
        }
        finally
        {
            _loading = false;
        }
    }

    public override void Apply(PlannerProfile profile)
    {
        Primary.ApplyTo(profile.Primary);
        profile.IsMarried = IsMarried;
        if (IsMarried)
        {
            Spouse.ApplyTo(profile.Spouse);
        }
        else
        {
            // When not married, the saved spouse is replaced by an empty PersonInfo and the editor
            // is reloaded from it. Leftover spouse entries are therefore dropped from both.
            profile.Spouse = new PersonInfo();
            Spouse.LoadFrom(profile.Spouse);
        }

        // Unparsable text falls back to the initial defaults, so "" saves 4.5 and "5%" saves 5.
        // ParsePercent does no range check; the 0 to 100 limit is checked only in ValidatePercent.
        profile.AverageAnnualInterestRatePercent = ParsePercent(AverageAnnualInterestText) ?? 4.5m;
        profile.InflationRatePercent = ParsePercent(InflationText) ?? 3.0m;
        profile.SocialSecurityColaPercent = ParsePercent(SocialSecurityColaText) ?? 2.1m;
    }

    /// <summary>
    /// The spouse is validated even when single, but IsValid ignores its errors in that case.
    /// </summary>
    public override void Validate()
    {
        Primary.ValidateAll();
        Spouse.ValidateAll();
        ValidatePercent(AverageAnnualInterestText, nameof(AverageAnnualInterestText));
        ValidatePercent(InflationText, nameof(InflationText));
        ValidatePercent(SocialSecurityColaText, nameof(SocialSecurityColaText));
        OnPropertyChanged(nameof(IsValid));
    }

    private void OnEditorErrorsChanged(object? sender, DataErrorsChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsValid));
    }

    private void MarkEdited()
    {
        if (!_loading)
        {
            RaiseDirtied();
        }
    }

    private void ValidatePercent(string value, string propertyName)
    {
        var errors = new List<string>();
        // Trailing percent signs are removed, so "4.5%" is checked as 4.5. Blank text gets one
        // message, while unparsable text or a value outside 0 to 100 gets the other. Parsing
        // follows the current culture's number format.
        var trimmed = value.Trim().TrimEnd('%');
        if (trimmed.Length == 0)
        {
            errors.Add("Enter a percentage.");
        }
        else if (!decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed) ||
                 parsed < 0m || parsed > 100m)
        {
            errors.Add("Enter a percentage between 0 and 100.");
        }

        SetErrors(propertyName, errors);
        OnPropertyChanged(nameof(IsValid));
    }

    private static decimal? ParsePercent(string value)
    {
        var trimmed = value.Trim().TrimEnd('%');
        return decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.CurrentCulture, out var percent)
            ? percent
            : null;
    }

    private static string FormatPercent(decimal value)
    {
        // One decimal place is used when that loses nothing; otherwise "G" keeps all digits. For
        // example, 3 shows as 3.0, 4.5 as 4.5 and 2.125 as 2.125.
        return value.ToString(decimal.Round(value, 1) == value ? "0.0" : "G", CultureInfo.CurrentCulture);
    }
}
