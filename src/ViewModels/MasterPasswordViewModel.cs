/*
 * Collects a master password through SecureString buffers and turns it into a create,
 * change-password or unlock call on the vault, without ever holding the password as text. On each
 * keystroke the view passes its buffers to UpdateFrom. That method derives the lengths, the policy
 * check, the strength estimate and the confirmation match, and each notifying setter re-raises the
 * computed properties that depend on it, such as CanSubmit. SubmitAsync then dispatches on the
 * Mode fixed at construction, keeps IsBusy set for the whole attempt and turns each failure into
 * ErrorMessage. A count of failed attempts lasts for the life of the instance.
 */
using System.Security;
using RetirementPlanner.Security;

namespace RetirementPlanner.ViewModels;

/// <summary>
/// Drives the master-password dialog. The view binds password boxes directly (they are
/// deliberately not bindable properties); the view model reports derived state back.
/// </summary>
public sealed class MasterPasswordViewModel : ObservableObject
{
    /// <summary>
    /// Target of every SubmitAsync call; held for the life of the dialog.
    /// </summary>
    private readonly VaultService _vault;
    private int _passwordLength;
    private int _currentPasswordLength;
    private bool _meetsLength;
    private bool _confirmMatches;
    /// <summary>
    /// Plain field with no change notification; UpdateFrom raises ShowMismatchWarning itself after
    /// changing it.
    /// </summary>
    private bool _isConfirmEntered;
    private PasswordStrength _strength;
    private bool _isBusy;
    /// <summary>
    /// Only ever incremented, so the count and the throttle build up across every submit made
    /// through this instance.
    /// </summary>
    private int _failedAttempts;
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Maps true to Create and false to Unlock; Change mode can only be chosen through the other
    /// constructor.
    /// </summary>
    public MasterPasswordViewModel(VaultService vault, bool isFirstRun, string? planName = null)
        : this(vault, isFirstRun ? MasterPasswordMode.Create : MasterPasswordMode.Unlock,
               planName)
    {
    }

    public MasterPasswordViewModel(VaultService vault, MasterPasswordMode mode,
        string? planName = null)
    {
        _vault = vault;
        Mode = mode;
        // A null name becomes empty, so DisplayPlanName and PlanSuffix fall back to their generic
        // wording.
        PlanName = planName?.Trim() ?? string.Empty;
    }

    public MasterPasswordMode Mode { get; }

    /// <summary>True when creating the first vault (master-password confirmation field shown).</summary>
    public bool IsFirstRun => Mode == MasterPasswordMode.Create;

    public bool IsUnlockMode => Mode == MasterPasswordMode.Unlock;

    public bool IsChangeMode => Mode == MasterPasswordMode.Change;

    /// <summary>
    /// Create and Change both take a new password, so both need a matching confirmation entry.
    /// </summary>
    public bool RequiresConfirmation =>
        Mode == MasterPasswordMode.Create || Mode == MasterPasswordMode.Change;

    /// <summary>The plan the password protects.</summary>
    public string PlanName { get; }

    /// <summary>
    /// With PlanName "Smith", Create gives "Create a master password for Smith"; Unlock with an
    /// empty name gives "Unlock your plan". Change ignores the name.
    /// </summary>
    public string Title => Mode switch
    {
        MasterPasswordMode.Create => "Create a master password" + PlanSuffix,
        MasterPasswordMode.Change => "Change master password",
        _ => "Unlock " + DisplayPlanName,
    };

    public string Instruction => Mode switch
    {
        MasterPasswordMode.Create =>
            "Everything you enter is encrypted on this PC with AES-256 using a key derived from " +
            "this password. Choose a long passphrase you will remember.",
        MasterPasswordMode.Change =>
            "Enter your current master password, then choose a new one. Your plan will be " +
            "re-encrypted with AES-256. There is no recovery if you forget it.",
        _ => "Enter your master password to decrypt your retirement plan.",
    };

    public string PasswordFieldLabel => IsChangeMode ? "New master password" : "Master password";

    private string DisplayPlanName => !string.IsNullOrWhiteSpace(PlanName) ? PlanName : "your plan";
    private string PlanSuffix => !string.IsNullOrWhiteSpace(PlanName) ? " for " + PlanName : string.Empty;

    /// <summary>
    /// Exposes the policy minimum so the view can bind to it; UpdateFrom checks against the same
    /// value.
    /// </summary>
    public int MinimumLength => PasswordPolicy.MinimumLength;
    public string LengthRequirementText => "At least 16 characters";

    /// <summary>
    /// Number of characters typed into the password box. Passwords are never kept as plain
    /// strings, so the view reports this via <see cref="UpdateFrom"/> instead of binding the box.
    /// </summary>
    public int PasswordLength
    {
        get => _passwordLength;
        private set
        {
            // SetProperty returns true only when the value differs, so the dependent notifications
            // fire only on a real change.
            if (SetProperty(ref _passwordLength, value))
            {
                OnPropertyChanged(nameof(LengthProgressText));
                OnPropertyChanged(nameof(HasPasswordInput));
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public int CurrentPasswordLength
    {
        get => _currentPasswordLength;
        private set
        {
            if (SetProperty(ref _currentPasswordLength, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    /// <summary>Live progress text under the entry field ("8 characters"), or empty before typing.</summary>
    public string LengthProgressText => PasswordLength switch
    {
        0 => string.Empty,
        1 => "1 character",
        var n => $"{n} characters",
    };

    /// <summary>False until the first characters land, so the strength meter starts hidden.</summary>
    public bool HasPasswordInput => PasswordLength > 0;

    public bool MeetsLength
    {
        get => _meetsLength;
        private set
        {
            if (SetProperty(ref _meetsLength, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public bool ConfirmMatches
    {
        get => _confirmMatches;
        private set
        {
            if (SetProperty(ref _confirmMatches, value))
            {
                // ShowMismatchWarning reads ConfirmMatches, so it must be refreshed along with
                // CanSubmit.
                OnPropertyChanged(nameof(CanSubmit));
                OnPropertyChanged(nameof(ShowMismatchWarning));
            }
        }
    }

    /// <summary>Shown only once the confirm box has content, and only while it does not match.</summary>
    public bool ShowMismatchWarning => RequiresConfirmation && _isConfirmEntered && !ConfirmMatches;

    public PasswordStrength Strength
    {
        get => _strength;
        private set
        {
            if (SetProperty(ref _strength, value))
            {
                OnPropertyChanged(nameof(StrengthCaption));
                OnPropertyChanged(nameof(StrengthFraction));
            }
        }
    }

    /// <summary>
    /// Any strength value not listed, Excellent included, falls to the last arm, and
    /// StrengthFraction does the same.
    /// </summary>
    public string StrengthCaption => Strength switch
    {
        PasswordStrength.TooShort => "Too short",
        PasswordStrength.Weak => "Weak",
        PasswordStrength.Fair => "Fair",
        PasswordStrength.Strong => "Strong",
        _ => "Excellent",
    };

    /// <summary>0–1 fill fraction for the strength indicator bar.</summary>
    public double StrengthFraction => Strength switch
    {
        PasswordStrength.TooShort => 0.08,
        PasswordStrength.Weak => 0.30,
        PasswordStrength.Fair => 0.55,
        PasswordStrength.Strong => 0.80,
        _ => 1.0,
    };

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Busy state both disables submission and switches the caption, so both are notified
            // here.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
                OnPropertyChanged(nameof(BusyCaption));
            }
        }
    }

    public string BusyCaption => Mode switch
    {
        MasterPasswordMode.Create => "Creating encrypted vault…",
        MasterPasswordMode.Change => "Re-encrypting plan…",
        _ => "Decrypting…",
    };

    public string SubmitCaption => Mode switch
    {
        MasterPasswordMode.Create => "Create vault",
        MasterPasswordMode.Change => "Change password",
        _ => "Unlock",
    };

    /// <summary>True when the submit button should be enabled for the current state.</summary>
    public bool CanSubmit => !IsBusy && Mode switch
    {
        MasterPasswordMode.Create => MeetsLength && ConfirmMatches,
        MasterPasswordMode.Change => CurrentPasswordLength > 0 && MeetsLength && ConfirmMatches,
        _ => PasswordLength > 0,
    };

    /// <summary>
    /// Called by the view on every keystroke with the current secure buffers. The view model
    /// reads their <see cref="SecureString.Length"/> and compares password and confirmation.
    /// </summary>
    public void UpdateFrom(SecureString password, SecureString? confirm,
        SecureString? currentPassword = null)
    {
        // Only lengths and comparison results are kept from the buffers; their contents are never
        // copied into fields.
        PasswordLength = password.Length;
        MeetsLength = password.Length >= PasswordPolicy.MinimumLength;
        Strength = PasswordPolicy.Estimate(password);
        // Zero when no current-password buffer is passed, which keeps Change mode from submitting.
        CurrentPasswordLength = currentPassword?.Length ?? 0;

        // A null confirm buffer leaves the earlier confirmation state as it was instead of
        // resetting it.
        if (RequiresConfirmation && confirm is not null)
        {
            _isConfirmEntered = confirm.Length > 0;
            // An empty confirmation never counts as a match, so an empty password with an empty
            // confirmation cannot pass. For example, password "abc" with confirm "" gives
            // ConfirmMatches false, and because nothing is entered no warning shows.
            ConfirmMatches = confirm.Length > 0 && SecureStringUtil.AreEqual(password, confirm);
            // Needed because _isConfirmEntered can flip while ConfirmMatches stays false, and then
            // the ConfirmMatches setter raises nothing.
            OnPropertyChanged(nameof(ShowMismatchWarning));
        }

        // Any edit clears the last failure message so it does not linger over a new entry.
        if (HasError)
        {
            ErrorMessage = string.Empty;
        }
    }

    /// <summary>
    /// Attempts to create the vault, change its password or unlock it. Returns true on success;
    /// on failure <see cref="ErrorMessage"/> explains what happened.
    /// </summary>
    public async Task<bool> SubmitAsync(SecureString password, SecureString? currentPassword = null)
    {
        ErrorMessage = string.Empty;
        // Setting IsBusy makes CanSubmit false, which disables a bound submit button while the
        // vault call runs.
        IsBusy = true;
        try
        {
            switch (Mode)
            {
                case MasterPasswordMode.Create:
                    // ConfigureAwait(true) resumes on the captured context, so the property
                    // changes after the await are raised there, normally the UI thread.
                    await _vault.CreateAsync(password).ConfigureAwait(true);
                    break;
                case MasterPasswordMode.Change:
                    // Returns before calling the vault; the finally block still clears IsBusy.
                    if (currentPassword is null || currentPassword.Length == 0)
                    {
                        ErrorMessage = "Enter your current master password.";
                        return false;
                    }
                    await _vault.ChangePasswordAsync(currentPassword, password).ConfigureAwait(true);
                    break;
                default:
                    await _vault.UnlockAsync(password).ConfigureAwait(true);
                    break;
            }
            return true;
        }
        catch (InvalidMasterPasswordException)
        {
            // On the third failure in Unlock or Create mode the message is "Incorrect master
            // password (3 failed attempts)."; Change mode says "current" instead.
            _failedAttempts++;
            ErrorMessage = Mode == MasterPasswordMode.Change
                ? (_failedAttempts == 1
                    ? "Incorrect current master password."
                    : $"Incorrect current master password ({_failedAttempts} failed attempts).")
                : (_failedAttempts == 1
                    ? "Incorrect master password."
                    : $"Incorrect master password ({_failedAttempts} failed attempts).");

            // From the third failure onward, each failure waits two seconds while IsBusy is still
            // true, so submission stays disabled for that time.
            if (_failedAttempts >= 3)
            {
                // Mild throttle after repeated failures.
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
            }
            return false;
        }
        catch (VaultFormatException ex)
        {
            // Vault format and argument errors show their own message unchanged; any other
            // exception is prefixed as unexpected.
            ErrorMessage = ex.Message;
            return false;
        }
        catch (ArgumentException ex)
        {
            ErrorMessage = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Unexpected error: " + ex.Message;
            return false;
        }
        finally
        {
            // Runs on every exit, including the early return for a missing current password.
            IsBusy = false;
        }
    }
}
