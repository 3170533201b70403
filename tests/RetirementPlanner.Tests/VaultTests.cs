/*
 * Drives VaultService directly and through MasterPasswordViewModel to check the life of an
 * encrypted plan file. The tests cover creating, saving, locking and reopening a vault, falling
 * back to its ".bak" copy when the main file is damaged, changing the master password, and
 * refusing short or mismatched passwords. xUnit builds a new instance for each test, so the
 * constructor wipes the data folder first and every test starts with no plan.vault. Files are
 * damaged on purpose by flipping or zeroing bytes.
 */
using System.Text;
using RetirementPlanner.Security;
using RetirementPlanner.Services;
using RetirementPlanner.ViewModels;
using static RetirementPlanner.Tests.TestSetup;

namespace RetirementPlanner.Tests;

public sealed class VaultTests
{
    private const string Password = "correct horse battery staple";
    private const string NewPassword = "Another-Long-Passphrase-2026";
    private readonly string _path;

    public VaultTests()
    {
        // Runs before every test because xUnit constructs the class anew each time.
        ResetDataDirectory();
        _path = Path.Combine(AppPaths.PlansDirectory, "plan.vault");
    }

    [Fact]
    public async Task AVaultIsCreatedSavedWithSectionEditsAndReopenedOnlyWithItsPassword()
    {
        using (var vault = new VaultService(_path))
        {
            // The first-run flag comes from whether the file exists; the folder was just wiped, so
            // the view model opens in Create mode.
            var create = new MasterPasswordViewModel(vault, !vault.Exists(), "Smith");
            Assert.Equal(MasterPasswordMode.Create, create.Mode);
            Assert.True(await create.SubmitAsync(Secure(Password)));
            Assert.True(vault.IsUnlocked);

            var general = new GeneralSectionViewModel();
            general.Load(vault.Profile!);
            general.Primary.LastName = "Smith";
            general.InflationText = "2.5";
            general.Apply(vault.Profile!);
            // The shell blocks on SaveAsync while switching plans, so it must finish on the calling thread.
            Assert.True(vault.SaveAsync().IsCompletedSuccessfully);
            Assert.NotNull(vault.Profile!.LastSavedUtc);
            // The last name must not appear in the file read as UTF-8, so the profile is not
            // written as readable text.
            Assert.DoesNotContain("Smith", Encoding.UTF8.GetString(File.ReadAllBytes(_path)));

            vault.Lock();
            Assert.False(vault.IsUnlocked);
            Assert.Null(vault.Profile);
        }

        using var reopened = new VaultService(_path);
        var unlock = new MasterPasswordViewModel(reopened, !reopened.Exists(), "Smith");
        Assert.Equal(MasterPasswordMode.Unlock, unlock.Mode);
        // A wrong passphrase makes SubmitAsync return false and set a message, and the vault stays
        // locked.
        Assert.False(await unlock.SubmitAsync(Secure("not the right passphrase")));
        Assert.Equal("Incorrect master password.", unlock.ErrorMessage);
        Assert.False(reopened.IsUnlocked);

        Assert.True(await unlock.SubmitAsync(Secure(Password)));
        Assert.Equal("Smith", reopened.Profile!.Primary.LastName);
        Assert.Equal(2.5m, reopened.Profile.InflationRatePercent);
        Assert.False(reopened.RecoveredFromBackup);
    }

    [Fact]
    public async Task ADamagedVaultFallsBackToTheBackupAndIsRefusedWhenBothAreDamaged()
    {
        using (var vault = new VaultService(_path))
        {
            await vault.CreateAsync(Secure(Password));
            vault.Profile!.Primary.LastName = "First";
            // After two saves the test expects the backup to hold the earlier state, so recovery
            // yields "First" rather than "Second".
            await vault.SaveAsync();
            vault.Profile!.Primary.LastName = "Second";
            await vault.SaveAsync();
        }

        var bytes = File.ReadAllBytes(_path);
        // Inverting the last byte damages the main file without changing its length.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(_path, bytes);

        using (var recovered = new VaultService(_path))
        {
            await recovered.UnlockAsync(Secure(Password));
            Assert.True(recovered.RecoveredFromBackup);
            Assert.Equal("First", recovered.Profile!.Primary.LastName);
        }

        // The main file is replaced with ten zero bytes. With the backup still intact, a wrong
        // password is expected to raise InvalidMasterPasswordException rather than be reported as
        // damage.
        File.WriteAllBytes(_path, new byte[10]);
        using (var wrong = new VaultService(_path))
        {
            await Assert.ThrowsAsync<InvalidMasterPasswordException>(() => wrong.UnlockAsync(Secure(NewPassword)));
        }

        // Now both files are unreadable, so the view model must report damage and leave the vault
        // locked.
        File.WriteAllBytes(_path + ".bak", new byte[10]);
        using var damaged = new VaultService(_path);
        var unlock = new MasterPasswordViewModel(damaged, isFirstRun: false);
        Assert.False(await unlock.SubmitAsync(Secure(Password)));
        Assert.Equal("The plan file is damaged. No usable backup was found.", unlock.ErrorMessage);
        Assert.False(damaged.IsUnlocked);
    }

    [Fact]
    public async Task ChangingThePasswordReencryptsTheVaultAndItsBackup()
    {
        using (var vault = new VaultService(_path))
        {
            await vault.CreateAsync(Secure(Password));
            vault.Profile!.Primary.LastName = "Smith";
            await vault.SaveAsync();

            var change = new MasterPasswordViewModel(vault, MasterPasswordMode.Change, "Smith");
            // The new password comes first and the current one second; a wrong current password is
            // refused with its own message.
            Assert.False(await change.SubmitAsync(Secure(NewPassword), Secure("not the current password")));
            Assert.Equal("Incorrect current master password.", change.ErrorMessage);
            Assert.True(await change.SubmitAsync(Secure(NewPassword), Secure(Password)));
        }

        using var reopened = new VaultService(_path);
        // The old password no longer opens the file once the change has succeeded.
        await Assert.ThrowsAsync<InvalidMasterPasswordException>(() => reopened.UnlockAsync(Secure(Password)));
        await reopened.UnlockAsync(Secure(NewPassword));
        Assert.Equal("Smith", reopened.Profile!.Primary.LastName);

        // Destroying the main file forces a read of the backup, and it opens with the new
        // password, so the backup was re-encrypted too.
        File.WriteAllBytes(_path, new byte[10]);
        await reopened.UnlockAsync(Secure(NewPassword));
        Assert.True(reopened.RecoveredFromBackup);
        Assert.Equal("Smith", reopened.Profile!.Primary.LastName);
    }

    [Fact]
    public async Task ShortOrMismatchedPasswordsAreRefusedAndStrengthIsRated()
    {
        // "fifteen chars!!" has 15 characters, one under the 16-character minimum checked below.
        Assert.Equal(PasswordStrength.TooShort, PasswordPolicy.Estimate(Secure("fifteen chars!!")));
        // Sixteen repeats of one lowercase letter pass the length rule but rate Weak; adding an
        // uppercase letter and a digit raises it to Fair.
        Assert.Equal(PasswordStrength.Weak, PasswordPolicy.Estimate(Secure("aaaaaaaaaaaaaaaa")));
        Assert.Equal(PasswordStrength.Fair, PasswordPolicy.Estimate(Secure("aaaaaaaaaaaaaaA1")));
        Assert.Equal(PasswordStrength.Excellent, PasswordPolicy.Estimate(Secure(NewPassword)));

        using var vault = new VaultService(_path);
        var create = new MasterPasswordViewModel(vault, isFirstRun: true);
        // The confirmation differs only by a trailing "!", which is enough to block submission.
        create.UpdateFrom(Secure(Password), Secure(Password + "!"));
        Assert.True(create.ShowMismatchWarning);
        Assert.False(create.CanSubmit);
        create.UpdateFrom(Secure(Password), Secure(Password));
        Assert.False(create.ShowMismatchWarning);
        Assert.True(create.CanSubmit);

        // "too short" has nine characters, so creation is refused and no vault file is written.
        Assert.False(await create.SubmitAsync(Secure("too short")));
        Assert.Equal("The master password must be at least 16 characters.", create.ErrorMessage);
        Assert.False(vault.Exists());
    }
}
