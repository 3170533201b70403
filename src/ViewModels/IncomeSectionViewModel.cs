/*
 * Binds a household's salary, Social Security, pension and initial withdrawal figures to editable
 * text and age fields, and moves them to and from a PlannerProfile. Load formats the stored values
 * into the text properties while the _loading flag is set, so the setters still validate each
 * entry but raise no dirtied signal. Apply parses the text back. It drops spouse figures when not
 * married and drops any start age whose amount is not above zero. Each money setter runs
 * ValidateMoney, which records per-property errors and refreshes IsValid. The Has...Amount
 * properties report whether each amount parses above zero and are re-announced whenever their text
 * changes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

public sealed class IncomeSectionViewModel : PlannerSectionViewModel
{
    private bool _isMarried;
    /// <summary>
    /// True only while Load runs; MarkEdited checks it so the setters fired by loading do not
    /// report the section as edited.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Money is held as raw text: invalid entries stay in place and are flagged by ValidateMoney,
    /// and empty text means no amount.
    /// </summary>
    private string _primaryAnnualSalaryText = string.Empty;
    private string _spouseAnnualSalaryText = string.Empty;
    private string _primaryAnnualSocialSecurityText = string.Empty;
    private string _spouseAnnualSocialSecurityText = string.Empty;
    private string _primaryAnnualPensionText = string.Empty;
    private string _spouseAnnualPensionText = string.Empty;
    /// <summary>
    /// Ages default to 65, the same value NormalizeAge falls back to for out-of-range input.
    /// </summary>
    private int _primarySocialSecurityStartAge = 65;
    private int _spouseSocialSecurityStartAge = 65;
    private int _primaryPensionStartAge = 65;
    private int _spousePensionStartAge = 65;
    private string _initialTaxableWithdrawalAmountText = string.Empty;
    private int _initialTaxableWithdrawalAge = 65;
    private string _initialNonTaxableWithdrawalAmountText = string.Empty;
    private int _initialNonTaxableWithdrawalAge = 65;

    /// <summary>
    /// Range(40, 61) yields the 61 ages 40 through 100, matching the bounds NormalizeAge accepts.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<int> StartAges { get; } = Enumerable.Range(40, 61).ToList();

    public IncomeSectionViewModel()
        : base("Income", "Current household earnings", "\uE821")
    {
    }

    public string PrimaryAnnualSalaryText
    {
        get => _primaryAnnualSalaryText;
        set
        {
            // SetProperty returns false when the text is unchanged, so validation and the dirtied
            // signal run only on a real change.
            if (SetProperty(ref _primaryAnnualSalaryText, value))
            {
                ValidateMoney(value, nameof(PrimaryAnnualSalaryText));
                MarkEdited();
            }
        }
    }

    public string SpouseAnnualSalaryText
    {
        get => _spouseAnnualSalaryText;
        set
        {
            if (SetProperty(ref _spouseAnnualSalaryText, value))
            {
                ValidateMoney(value, nameof(SpouseAnnualSalaryText));
                MarkEdited();
            }
        }
    }

    public string PrimaryAnnualSocialSecurityText
    {
        get => _primaryAnnualSocialSecurityText;
        // Goes through SetOptionalMoneyProperty, which also re-announces
        // HasPrimarySocialSecurityAmount because that flag is computed from this text.
        set => SetOptionalMoneyProperty(
            ref _primaryAnnualSocialSecurityText,
            value,
            nameof(PrimaryAnnualSocialSecurityText),
            nameof(HasPrimarySocialSecurityAmount));
    }

    public string SpouseAnnualSocialSecurityText
    {
        get => _spouseAnnualSocialSecurityText;
        set => SetOptionalMoneyProperty(
            ref _spouseAnnualSocialSecurityText,
            value,
            nameof(SpouseAnnualSocialSecurityText),
            nameof(HasSpouseSocialSecurityAmount));
    }

    public string PrimaryAnnualPensionText
    {
        get => _primaryAnnualPensionText;
        set => SetOptionalMoneyProperty(
            ref _primaryAnnualPensionText,
            value,
            nameof(PrimaryAnnualPensionText),
            nameof(HasPrimaryPensionAmount));
    }

    public string SpouseAnnualPensionText
    {
        get => _spouseAnnualPensionText;
        set => SetOptionalMoneyProperty(
            ref _spouseAnnualPensionText,
            value,
            nameof(SpouseAnnualPensionText),
            nameof(HasSpousePensionAmount));
    }

    /// <summary>
    /// True only when the text parses under the current culture to a value above zero; blank,
    /// invalid, zero and negative text all give false.
    /// </summary>
    public bool HasPrimarySocialSecurityAmount => IsPositiveMoney(PrimaryAnnualSocialSecurityText);

    public bool HasSpouseSocialSecurityAmount => IsPositiveMoney(SpouseAnnualSocialSecurityText);

    public bool HasPrimaryPensionAmount => IsPositiveMoney(PrimaryAnnualPensionText);

    public bool HasSpousePensionAmount => IsPositiveMoney(SpouseAnnualPensionText);

    public int PrimarySocialSecurityStartAge
    {
        get => _primarySocialSecurityStartAge;
        // No range check happens here; out-of-range ages are corrected by NormalizeAge during
        // Load, not in the setter.
        set => SetAgeProperty(ref _primarySocialSecurityStartAge, value, nameof(PrimarySocialSecurityStartAge));
    }

    public int SpouseSocialSecurityStartAge
    {
        get => _spouseSocialSecurityStartAge;
        set => SetAgeProperty(ref _spouseSocialSecurityStartAge, value, nameof(SpouseSocialSecurityStartAge));
    }

    public int PrimaryPensionStartAge
    {
        get => _primaryPensionStartAge;
        set => SetAgeProperty(ref _primaryPensionStartAge, value, nameof(PrimaryPensionStartAge));
    }

    public int SpousePensionStartAge
    {
        get => _spousePensionStartAge;
        set => SetAgeProperty(ref _spousePensionStartAge, value, nameof(SpousePensionStartAge));
    }

    public string InitialTaxableWithdrawalAmountText
    {
        get => _initialTaxableWithdrawalAmountText;
        set
        {
            if (SetProperty(ref _initialTaxableWithdrawalAmountText, value))
            {
                ValidateMoney(value, nameof(InitialTaxableWithdrawalAmountText));
                // HasTaxableWithdrawalAmount is computed from this text, so it is re-announced
                // whenever the text changes.
                OnPropertyChanged(nameof(HasTaxableWithdrawalAmount));
                MarkEdited();
            }
        }
    }

    public int InitialTaxableWithdrawalAge
    {
        get => _initialTaxableWithdrawalAge;
        set => SetAgeProperty(ref _initialTaxableWithdrawalAge, value, nameof(InitialTaxableWithdrawalAge));
    }

    public string InitialNonTaxableWithdrawalAmountText
    {
        get => _initialNonTaxableWithdrawalAmountText;
        set
        {
            if (SetProperty(ref _initialNonTaxableWithdrawalAmountText, value))
            {
                ValidateMoney(value, nameof(InitialNonTaxableWithdrawalAmountText));
                OnPropertyChanged(nameof(HasNonTaxableWithdrawalAmount));
                MarkEdited();
            }
        }
    }

    public int InitialNonTaxableWithdrawalAge
    {
        get => _initialNonTaxableWithdrawalAge;
        set => SetAgeProperty(ref _initialNonTaxableWithdrawalAge, value, nameof(InitialNonTaxableWithdrawalAge));
    }

    public bool HasTaxableWithdrawalAmount => IsPositiveMoney(InitialTaxableWithdrawalAmountText);

    public bool HasNonTaxableWithdrawalAmount => IsPositiveMoney(InitialNonTaxableWithdrawalAmountText);

    /// <summary>
    /// Decides whether Apply writes the spouse figures or nulls in their place.
    /// </summary>
    public bool IsMarried
    {
        get => _isMarried;
        set => SetProperty(ref _isMarried, value);
    }

    public override void Load(PlannerProfile profile)
    {
        // Setting the flag first keeps MarkEdited silent while the setters below run; they still
        // validate, so errors from stored values show at once.
        _loading = true;
        try
        {
            IsMarried = profile.IsMarried;
            // FormatMoney turns null and zero into empty text, so a stored 0 loads as a blank
            // field.
            PrimaryAnnualSalaryText = FormatMoney(profile.Income.PrimaryAnnualSalary);
            SpouseAnnualSalaryText = FormatMoney(profile.Income.SpouseAnnualSalary);
            PrimaryAnnualSocialSecurityText = FormatMoney(profile.Income.PrimaryAnnualSocialSecurity);
            SpouseAnnualSocialSecurityText = FormatMoney(profile.Income.SpouseAnnualSocialSecurity);
            PrimaryAnnualPensionText = FormatMoney(profile.Income.PrimaryAnnualPension);
            SpouseAnnualPensionText = FormatMoney(profile.Income.SpouseAnnualPension);
            PrimarySocialSecurityStartAge = NormalizeAge(profile.Income.PrimarySocialSecurityStartAge);
            SpouseSocialSecurityStartAge = NormalizeAge(profile.Income.SpouseSocialSecurityStartAge);
            PrimaryPensionStartAge = NormalizeAge(profile.Income.PrimaryPensionStartAge);
            SpousePensionStartAge = NormalizeAge(profile.Income.SpousePensionStartAge);
            InitialTaxableWithdrawalAmountText = FormatMoney(profile.InitialTaxableWithdrawalAmount);
            // Withdrawal ages fall back to the primary person's desired retirement age when the
            // stored age is missing or outside 40–100, and to 65 if that is also unusable.
            InitialTaxableWithdrawalAge = NormalizeAge(profile.InitialTaxableWithdrawalAge, profile.Primary.DesiredRetirementAge);
            InitialNonTaxableWithdrawalAmountText = FormatMoney(profile.InitialNonTaxableWithdrawalAmount);
            InitialNonTaxableWithdrawalAge = NormalizeAge(profile.InitialNonTaxableWithdrawalAge, profile.Primary.DesiredRetirementAge);
        }
        finally
        {
            // Cleared in finally so an exception while reading the profile cannot leave later
            // edits suppressed.
            _loading = false;
        }

        // Raises all six amount flags, whether or not each setter above reported a change.
        NotifyAmountVisibility();
    }

    public override void Apply(PlannerProfile profile)
    {
        // ParseMoney yields null for blank or unparsable text, so such fields are stored as null.
        profile.Income.PrimaryAnnualSalary = ParseMoney(PrimaryAnnualSalaryText);
        // When not married, spouse amounts become null whatever text is still held.
        profile.Income.SpouseAnnualSalary = IsMarried ? ParseMoney(SpouseAnnualSalaryText) : null;
        profile.Income.PrimaryAnnualSocialSecurity = ParseMoney(PrimaryAnnualSocialSecurityText);
        profile.Income.SpouseAnnualSocialSecurity = IsMarried ? ParseMoney(SpouseAnnualSocialSecurityText) : null;
        profile.Income.PrimaryAnnualPension = ParseMoney(PrimaryAnnualPensionText);
        profile.Income.SpouseAnnualPension = IsMarried ? ParseMoney(SpouseAnnualPensionText) : null;
        // The future salary fields are always cleared; this section has no inputs for them.
        profile.Income.PrimaryFutureAnnualSalary = null;
        profile.Income.SpouseFutureAnnualSalary = null;
        profile.Income.PrimaryFutureSalaryStartAge = null;
        profile.Income.SpouseFutureSalaryStartAge = null;
        // A start age is kept only when its amount is above zero; for example, Social Security
        // text "0" stores an amount of 0 but a null start age.
        profile.Income.PrimarySocialSecurityStartAge = HasPrimarySocialSecurityAmount ? PrimarySocialSecurityStartAge : null;
        profile.Income.SpouseSocialSecurityStartAge = IsMarried && HasSpouseSocialSecurityAmount ? SpouseSocialSecurityStartAge : null;
        profile.Income.PrimaryPensionStartAge = HasPrimaryPensionAmount ? PrimaryPensionStartAge : null;
        profile.Income.SpousePensionStartAge = IsMarried && HasSpousePensionAmount ? SpousePensionStartAge : null;

        var taxable = ParseMoney(InitialTaxableWithdrawalAmountText);
        profile.InitialTaxableWithdrawalAmount = taxable;
        // The pattern is > 0 is false for null, so a blank or zero amount stores no age.
        profile.InitialTaxableWithdrawalAge = taxable is > 0 ? InitialTaxableWithdrawalAge : null;
        var nonTaxable = ParseMoney(InitialNonTaxableWithdrawalAmountText);
        profile.InitialNonTaxableWithdrawalAmount = nonTaxable;
        profile.InitialNonTaxableWithdrawalAge = nonTaxable is > 0 ? InitialNonTaxableWithdrawalAge : null;
    }

    /// <summary>
    /// Re-checks every money field, spouse fields included even when not married, then raises
    /// IsValid once more.
    /// </summary>
    public override void Validate()
    {
        ValidateMoney(PrimaryAnnualSalaryText, nameof(PrimaryAnnualSalaryText));
        ValidateMoney(SpouseAnnualSalaryText, nameof(SpouseAnnualSalaryText));
        ValidateMoney(PrimaryAnnualSocialSecurityText, nameof(PrimaryAnnualSocialSecurityText));
        ValidateMoney(SpouseAnnualSocialSecurityText, nameof(SpouseAnnualSocialSecurityText));
        ValidateMoney(PrimaryAnnualPensionText, nameof(PrimaryAnnualPensionText));
        ValidateMoney(SpouseAnnualPensionText, nameof(SpouseAnnualPensionText));
        ValidateMoney(InitialTaxableWithdrawalAmountText, nameof(InitialTaxableWithdrawalAmountText));
        ValidateMoney(InitialNonTaxableWithdrawalAmountText, nameof(InitialNonTaxableWithdrawalAmountText));
        OnPropertyChanged(nameof(IsValid));
    }

    private void SetOptionalMoneyProperty(
        ref string field,
        string value,
        string propertyName,
        string visibilityPropertyName)
    {
        // The names are passed explicitly so the change notification and error entry name the
        // calling property rather than this helper.
        if (SetProperty(ref field, value, propertyName))
        {
            ValidateMoney(value, propertyName);
            OnPropertyChanged(visibilityPropertyName);
            MarkEdited();
        }
    }

    /// <summary>
    /// Ages are not validated; a change only raises the property and the dirtied signal.
    /// </summary>
    private void SetAgeProperty(ref int field, int value, string propertyName)
    {
        if (SetProperty(ref field, value, propertyName))
        {
            MarkEdited();
        }
    }

    private void NotifyAmountVisibility()
    {
        OnPropertyChanged(nameof(HasPrimarySocialSecurityAmount));
        OnPropertyChanged(nameof(HasSpouseSocialSecurityAmount));
        OnPropertyChanged(nameof(HasPrimaryPensionAmount));
        OnPropertyChanged(nameof(HasSpousePensionAmount));
        OnPropertyChanged(nameof(HasTaxableWithdrawalAmount));
        OnPropertyChanged(nameof(HasNonTaxableWithdrawalAmount));
    }

    /// <summary>
    /// Blank text is allowed. Otherwise the text must parse under the current culture with
    /// NumberStyles.Number, which allows thousands separators and a sign, and the result must not
    /// be below zero. For example, "1,250.00" passes in a comma-grouping culture, "0" passes, and
    /// "-5" and "abc" fail. An empty error list is passed when the text is acceptable.
    /// </summary>
    private void ValidateMoney(string value, string propertyName)
    {
        var errors = new List<string>();
        if (!string.IsNullOrWhiteSpace(value)
            && (!decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount)
                || amount < 0))
        {
            errors.Add("Enter a positive dollar amount.");
        }

        SetErrors(propertyName, errors);
        // Raised after every check so bindings re-read IsValid against the updated errors.
        OnPropertyChanged(nameof(IsValid));
    }

    private void MarkEdited()
    {
        if (!_loading)
        {
            RaiseDirtied();
        }
    }

    private static bool IsPositiveMoney(string? value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) && amount > 0;

    /// <summary>
    /// Accepts 40–100 inclusive; anything else, null included, becomes 65. For example, 38 gives 65
    /// and 70 stays 70.
    /// </summary>
    private static int NormalizeAge(int? age)
        => age is >= 40 and <= 100 ? age.Value : 65;

    /// <summary>
    /// Tries the age, then the fallback, each limited to 40–100, then 65. For example, (null, 62)
    /// gives 62 and (30, 110) gives 65.
    /// </summary>
    private static int NormalizeAge(int? age, int? fallback)
        => age is >= 40 and <= 100 ? age.Value : fallback is >= 40 and <= 100 ? fallback.Value : 65;

    /// <summary>
    /// No sign check is made, so "-5" parses to -5.
    /// </summary>
    private static decimal? ParseMoney(string value)
        => decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed) ? parsed : null;

    /// <summary>
    /// Formats with two decimals in the current culture, so 1234.5 becomes "1234.50" where the
    /// decimal separator is a period; null and 0 become empty text.
    /// </summary>
    private static string FormatMoney(decimal? value)
        => value is not (null or 0) ? value.Value.ToString("0.00", CultureInfo.CurrentCulture) : string.Empty;
}
