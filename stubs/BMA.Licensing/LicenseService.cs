// Stand-in for the maker's BMA.Licensing library, which cannot be had here. It stands in for a
// licence server, so it always refuses: every check answers Unlicensed and blocks app use.
namespace BMA.Licensing;

public enum LicenseKind
{
    Unlicensed,
    TrialExpired,
    TestKeyExpired,
    TestKeyLimited
}

public enum LicenseUiKind
{
    None,
    Prompt
}

/// <summary>What the last licence check said, as the shell shows it.</summary>
public sealed class LicenseStatus
{
    public LicenseKind Kind { get; init; }
    public LicenseUiKind UiKind { get; init; }
    public string Caption { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public bool IsKeyGreen { get; init; }
    public bool AllowsAppUse { get; init; }
}

/// <summary>Licence checks for one product; this stand-in refuses every one of them.</summary>
public sealed class LicenseService
{
    public LicenseService(string productName)
    {
        ProductName = productName;
        Status = Refused();
    }

    public event EventHandler? StatusChanged;

    public string ProductName { get; }

    public LicenseStatus Status { get; private set; }

    public bool TestKeyBlocked => false;

    public void CheckAndSynchronize()
    {
        Status = Refused();
        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public void CheckOnKeyClick() => CheckAndSynchronize();

    public void RefreshStatusClock()
    {
        // No trial or expiry clock: the refusal does not change with time.
    }

    public void CloseHostIfTestKeyBlocked()
    {
        // There is no test key here, so nothing ever blocks the host.
    }

    private LicenseStatus Refused() => new()
    {
        Kind = LicenseKind.Unlicensed,
        UiKind = LicenseUiKind.Prompt,
        Caption = "Unlicensed",
        Detail = $"No valid licence for {ProductName}. The licence server cannot be reached from this build.",
        IsKeyGreen = false,
        AllowsAppUse = false
    };
}
