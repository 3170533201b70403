/*
 * Holds the editable state of one person and keeps two pairs of representations in step: BirthYear
 * with its text, and BirthMonth with the selected month option. Each setter writes its partner's
 * field directly and raises the partner's notification, so the partner setter's logic never runs
 * again. Validation stores errors per property through the base SetErrors. A blank required field
 * is reported only after it has been touched or after ValidateAll. LoadFrom fills the fields with
 * Edited suppressed and then resets the touched state, and ApplyTo writes trimmed values back to
 * the model.
 */
using System.Globalization;
using RetirementPlanner.Models;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// Editable form state for one person on the People step: name, birthday month, birth year, and
/// desired retirement / Social Security timing. Owner and spouse share this view model.
/// </summary>
public sealed class PersonEditorViewModel : ObservableObject
{
    /// <summary>First year listed in the birth-year dropdown.</summary>
    public const int EarliestBirthYear = 1900;

    private string _firstName = string.Empty;
    private string _lastName = string.Empty;
    private string _birthYearText = string.Empty;
    /// <summary>
    /// Null whenever the year text is blank or does not parse.
    /// </summary>
    private int? _birthYear;
    private int? _birthMonth;
    /// <summary>
    /// Never null after construction; it starts on the "not set" row.
    /// </summary>
    private MonthOption _selectedMonth;
    /// <summary>
    /// 65 is also the fallback LoadFrom uses for missing or out-of-range ages.
    /// </summary>
    private int _desiredRetirementAge = 65;
    private int _desiredSocialSecurityAge = 65;
    private bool _isRequired;
    /// <summary>
    /// Gates only the Edited event; property notifications and validation still run while it is
    /// set.
    /// </summary>
    private bool _suppressChangeNotifications;
    /// <summary>
    /// Set by ValidateAll so required blanks report even if untouched; LoadFrom resets it.
    /// </summary>
    private bool _reportUntouchedFields;
    /// <summary>
    /// Property names the user has changed; birth year and month are keyed as BirthYearText and
    /// BirthMonth, the keys the validators look up.
    /// </summary>
    private readonly HashSet<string> _touched = new(StringComparer.Ordinal);

    /// <summary>Birth years from <see cref="EarliestBirthYear"/> through the current year, newest first.</summary>
    public IReadOnlyList<int> BirthYears { get; } =
        Enumerable.Range(EarliestBirthYear, LatestBirthYear - EarliestBirthYear + 1)
            .Reverse()
            .ToList();

    /// <summary>Ages 40-100 in ascending order — the full range of selectable retirement ages.</summary>
    public IReadOnlyList<int> RetirementAges { get; } = Enumerable.Range(40, 61).ToList();

    public PersonEditorViewModel(string header, bool isPrimary)
    {
        Header = header;
        _isRequired = isPrimary;
        // Months[0] is the blank "not set" choice, matching the null _birthMonth.
        _selectedMonth = Months[0];
    }

    /// <summary>Raised for any edit so the shell can track dirty state across both editors.</summary>
    public event EventHandler? Edited;

    /// <summary>Label shown above the name fields.</summary>
    public string Header { get; }

    public IReadOnlyList<MonthOption> Months => MonthOption.All;

    /// <summary>Newest selectable birth year — today's calendar year.</summary>
    public static int LatestBirthYear => DateTime.Today.Year;

    public bool IsRequired
    {
        get => _isRequired;
        set
        {
            // Turning the requirement on or off re-runs validation, so required-field messages
            // appear or clear at once.
            if (SetProperty(ref _isRequired, value))
            {
                RevalidateAll();
            }
        }
    }

    public string FirstName
    {
        get => _firstName;
        set
        {
            if (SetProperty(ref _firstName, value))
            {
                MarkTouched(nameof(FirstName));
                ValidateName(value, nameof(FirstName), "First name");
                RaiseEdited();
            }
        }
    }

    public string LastName
    {
        get => _lastName;
        set
        {
            if (SetProperty(ref _lastName, value))
            {
                MarkTouched(nameof(LastName));
                ValidateName(value, nameof(LastName), "Last name");
                RaiseEdited();
            }
        }
    }

    public int? BirthYear
    {
        get => _birthYear;
        set
        {
            if (SetProperty(ref _birthYear, value))
            {
                // Formats invariantly, so 1974 becomes "1974" whatever the culture.
                var text = value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                // Writes the text field directly, not through BirthYearText, so the text setter
                // does not parse again.
                if (!string.Equals(_birthYearText, text, StringComparison.Ordinal))
                {
                    _birthYearText = text;
                    OnPropertyChanged(nameof(BirthYearText));
                }
                MarkTouched(nameof(BirthYearText));
                ValidateBirthYear();
                OnPropertyChanged(nameof(AgeSummary));
                RaiseEdited();
            }
        }
    }

    public string BirthYearText
    {
        get => _birthYearText;
        set
        {
            if (SetProperty(ref _birthYearText, value))
            {
                // NumberStyles.None accepts digits only, after trimming: " 1974 " gives 1974,
                // while "-5", "19a4" or a value too large for int gives null.
                int? parsed = int.TryParse(value.Trim(),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var year) ? year : null;
                // Writes the field directly so the BirthYear setter does not reformat the text the
                // user is typing.
                if (_birthYear != parsed)
                {
                    _birthYear = parsed;
                    OnPropertyChanged(nameof(BirthYear));
                }
                MarkTouched(nameof(BirthYearText));
                ValidateBirthYear();
                OnPropertyChanged(nameof(AgeSummary));
                RaiseEdited();
            }
        }
    }

    public int? BirthMonth
    {
        get => _birthMonth;
        set
        {
            if (SetProperty(ref _birthMonth, value))
            {
                // Keeps the dropdown on the same month when the number is set from code or by
                // LoadFrom.
                SyncSelectedMonthFromBirthMonth();
                MarkTouched(nameof(BirthMonth));
                ValidateBirthMonth();
                OnPropertyChanged(nameof(AgeSummary));
                RaiseEdited();
            }
        }
    }

    public MonthOption SelectedMonth
    {
        get => _selectedMonth;
        set
        {
            if (SetProperty(ref _selectedMonth, value))
            {
                // A null option is treated the same as the "not set" row.
                var month = value?.Number;
                if (_birthMonth != month)
                {
                    _birthMonth = month;
                    OnPropertyChanged(nameof(BirthMonth));
                }
                MarkTouched(nameof(BirthMonth));
                ValidateBirthMonth();
                OnPropertyChanged(nameof(AgeSummary));
                RaiseEdited();
            }
        }
    }

    public int DesiredRetirementAge
    {
        get => _desiredRetirementAge;
        set
        {
            // Ages are not validated here; LoadFrom limits loaded values to 40–100.
            if (SetProperty(ref _desiredRetirementAge, value))
            {
                RaiseEdited();
            }
        }
    }

    public int DesiredSocialSecurityAge
    {
        get => _desiredSocialSecurityAge;
        set
        {
            if (SetProperty(ref _desiredSocialSecurityAge, value))
            {
                RaiseEdited();
            }
        }
    }

    /// <summary>
    /// Current age from the birth year and month, shown beneath the birthday controls;
    /// empty until both birthday fields are set.
    /// </summary>
    public string AgeSummary
    {
        get
        {
            // Both parts are needed; either one missing yields no summary.
            if (_birthYear is not { } year || _birthMonth is not { } month)
            {
                return string.Empty;
            }

            var today = DateTime.Today;
            // Only the month is compared, not the day, so during the birth month itself the
            // birthday counts as already passed. A birth month later than the current month takes
            // one year off.
            var age = today.Year - year;
            if (today.Month < month)
            {
                age--;
            }

            // A future birth year gives a negative age, and an early one can exceed 130; both show
            // nothing.
            return age is >= 0 and <= 130 ? $"Currently {age} years old" : string.Empty;
        }
    }

    public void LoadFrom(PersonInfo person)
    {
        // Suppression keeps loading from counting as a user edit for dirty tracking.
        _suppressChangeNotifications = true;
        try
        {
            FirstName = person.FirstName;
            LastName = person.LastName;
            BirthYear = person.BirthYear;
            BirthMonth = person.BirthMonth;
            // Null or out-of-range ages fall back to 65, so the value is always one of
            // RetirementAges.
            DesiredRetirementAge = person.DesiredRetirementAge is >= 40 and <= 100
                ? person.DesiredRetirementAge.Value
                : 65;
            DesiredSocialSecurityAge = person.DesiredSocialSecurityAge is >= 40 and <= 100
                ? person.DesiredSocialSecurityAge.Value
                : 65;
        }
        finally
        {
            _suppressChangeNotifications = false;
        }

        // Loading marks fields as touched through the setters, so clearing afterwards keeps blank
        // required fields quiet until the user edits them; RevalidateAll then rebuilds errors with
        // that state.
        _touched.Clear();
        _reportUntouchedFields = false;
        RevalidateAll();
    }

    public void ApplyTo(PersonInfo person)
    {
        person.FirstName = FirstName.Trim();
        person.LastName = LastName.Trim();
        // Falls back to parsing the text if BirthYear is null. Since the setters keep the two in
        // step, this normally yields the same null.
        person.BirthYear = BirthYear ?? (TryParseBirthYear(out var year) ? year : null);
        person.BirthMonth = BirthMonth ?? SelectedMonth?.Number;
        person.DesiredRetirementAge = DesiredRetirementAge;
        person.DesiredSocialSecurityAge = DesiredSocialSecurityAge;
    }

    /// <summary>
    /// Reports every required blank, touched or not; the flag stays on until the next LoadFrom.
    /// </summary>
    public void ValidateAll()
    {
        _reportUntouchedFields = true;
        RevalidateAll();
    }

    private void RevalidateAll()
    {
        ValidateName(FirstName, nameof(FirstName), "First name");
        ValidateName(LastName, nameof(LastName), "Last name");
        ValidateBirthYear();
        ValidateBirthMonth();
    }

    private void MarkTouched(string propertyName) => _touched.Add(propertyName);

    /// <summary>
    /// A person who is not required never gets "required" messages, but format and range errors
    /// still apply.
    /// </summary>
    private bool ShouldReportMissing(string propertyName) =>
        IsRequired && (_reportUntouchedFields || _touched.Contains(propertyName));

    private void ValidateName(string value, string propertyName, string label)
    {
        var errors = new List<string>();
        // Whitespace-only names count as empty, and the 100-character limit applies to the trimmed
        // text.
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            if (ShouldReportMissing(propertyName))
            {
                errors.Add($"{label} is required.");
            }
        }
        else if (trimmed.Length > 100)
        {
            errors.Add($"{label} cannot exceed 100 characters.");
        }
        SetErrors(propertyName, errors);
    }

    private void ValidateBirthYear()
    {
        var errors = new List<string>();
        var text = BirthYearText.Trim();
        if (text.Length == 0)
        {
            if (ShouldReportMissing(nameof(BirthYearText)))
            {
                errors.Add("Birth year is required.");
            }
        }
        else if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var year))
        {
            // Any text with non-digits, such as "19a4", fails here.
            errors.Add("Enter a 4-digit year, for example 1974.");
        }
        else if (year < EarliestBirthYear || year > LatestBirthYear)
        {
            // A well-formed but out-of-range year such as 1899, or next year, is rejected here.
            errors.Add($"Birth year must be between {EarliestBirthYear} and {LatestBirthYear}.");
        }
        // The same messages go under both keys, so the text box and any control bound to BirthYear
        // both show them.
        SetErrors(nameof(BirthYearText), errors);
        SetErrors(nameof(BirthYear), errors);
    }

    private void ValidateBirthMonth()
    {
        var errors = new List<string>();
        if (_birthMonth is null)
        {
            if (ShouldReportMissing(nameof(BirthMonth)))
            {
                errors.Add("Birth month is required.");
            }
        }
        else if (_birthMonth is < 1 or > 12)
        {
            errors.Add("Birth month must be between January and December.");
        }
        SetErrors(nameof(BirthMonth), errors);
        SetErrors(nameof(SelectedMonth), errors);
    }

    private bool TryParseBirthYear(out int year) =>
        int.TryParse(BirthYearText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out year);

    private void SyncSelectedMonthFromBirthMonth()
    {
        // A null or unknown month falls back to the "not set" row.
        var match = Months.FirstOrDefault(month => month.Number == _birthMonth) ?? Months[0];
        // MonthOption is a record, so Equals compares number and name, not references.
        if (!Equals(_selectedMonth, match))
        {
            _selectedMonth = match;
            OnPropertyChanged(nameof(SelectedMonth));
        }
    }

    private void RaiseEdited()
    {
        // Dirty tracking sees only edits made outside LoadFrom.
        if (!_suppressChangeNotifications)
        {
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }
}
