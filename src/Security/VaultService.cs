/*
 * Keeps one plan's key material and profile in memory between unlock and lock. CreateAsync or
 * UnlockAsync fills the salt, key and check fields and the Profile. SaveAsync and
 * ChangePasswordAsync need that state, and both end in Write, which seals the profile into a
 * temporary file and swaps that file in. Lock, which runs at the start of every unlock and on
 * Dispose, zeroes the key.
 */
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RetirementPlanner.Models;

namespace RetirementPlanner.Security;

/// <summary>
/// One plan's encrypted vault: the <see cref="PlannerProfile"/> as JSON, sealed with AES-256-GCM under a
/// key derived from the master password (PBKDF2-SHA256 with a random salt). Each save keeps the previous
/// file as <c>VaultPath + ".bak"</c>, which stands in when the main file is damaged.
/// </summary>
public sealed class VaultService : IDisposable
{
    private static readonly byte[] Magic = "RPVAULT1"u8.ToArray();
    private const int Iterations = 600_000;
    private const int SaltSize = 16;
    private const int CheckSize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// The header is the 8-byte magic, the salt and the check value, 8 + 16 + 32 = 56 bytes, and it
    /// is followed by the nonce, the tag and the ciphertext.
    /// </summary>
    private const int HeaderSize = 8 + SaltSize + CheckSize;

    /// <summary>
    /// These are set together by UseNewPasswordAsync or a successful OpenAsync and cleared together
    /// by Lock. Write reads all three.
    /// </summary>
    private byte[]? _salt;
    private byte[]? _key;
    private byte[]? _check;

    public VaultService(string vaultPath)
    {
        VaultPath = vaultPath;
    }

    public string VaultPath { get; }

    private string BackupPath => VaultPath + ".bak";

    public bool IsUnlocked => _key is not null && Profile is not null;

    public PlannerProfile? Profile { get; private set; }

    /// <summary>True when the last unlock had to open the backup because the main file was unreadable.</summary>
    public bool RecoveredFromBackup { get; private set; }

    public bool Exists() => File.Exists(VaultPath);

    public async Task CreateAsync(SecureString password)
    {
        RequireLength(password);
        // The key is derived under a fresh salt before the profile exists, so the Write below has
        // the salt, check and key it dereferences.
        await UseNewPasswordAsync(password).ConfigureAwait(false);
        Profile = new PlannerProfile();
        RecoveredFromBackup = false;
        Write();
    }

    public async Task UnlockAsync(SecureString password)
    {
        // Locking first means a failed unlock leaves the service locked, not holding the plan that
        // was open before.
        Lock();
        try
        {
            await OpenAsync(VaultPath, password).ConfigureAwait(false);
            RecoveredFromBackup = false;
        }
        catch (VaultFormatException damaged)
        {
            // Only a damaged or missing main file falls back to the backup. A wrong password
            // raises InvalidMasterPasswordException, which propagates without trying the backup.
            try
            {
                await OpenAsync(BackupPath, password).ConfigureAwait(false);
            }
            catch (VaultFormatException)
            {
                throw new VaultFormatException(damaged.Message + " No usable backup was found.", damaged);
            }

            RecoveredFromBackup = true;
        }
    }

    /// <summary>
    /// Writes synchronously and returns a completed task: the shell blocks on this call when it saves
    /// before switching plans, so it must not wait for the UI thread.
    /// </summary>
    public Task SaveAsync()
    {
        if (!IsUnlocked)
        {
            throw new InvalidOperationException("The vault is locked.");
        }

        Profile!.LastSavedUtc = DateTimeOffset.UtcNow;
        Write();
        return Task.CompletedTask;
    }

    public async Task ChangePasswordAsync(SecureString currentPassword, SecureString newPassword)
    {
        if (!IsUnlocked)
        {
            throw new InvalidOperationException("The vault is locked.");
        }

        // This re-derives under the stored salt and compares the result to the stored check in
        // fixed time, so the current password must be entered again even though the vault is open.
        var (_, check) = await DeriveAsync(currentPassword, _salt!).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(check, _check))
        {
            throw new InvalidMasterPasswordException();
        }

        RequireLength(newPassword);
        // A new random salt is drawn, which gives a new key and check; the header written next
        // carries them.
        await UseNewPasswordAsync(newPassword).ConfigureAwait(false);
        // Write moves the file sealed under the old password into the backup. The copy after it
        // then overwrites that backup with the new file.
        Write();
        // The backup would still open under the old password: keep it under the new one too.
        File.Copy(VaultPath, BackupPath, overwrite: true);
    }

    public void Lock()
    {
        if (_key is not null)
        {
            CryptographicOperations.ZeroMemory(_key);
        }

        _key = null;
        _salt = null;
        _check = null;
        Profile = null;
    }

    public void Dispose() => Lock();

    private static void RequireLength(SecureString password)
    {
        if (password.Length < PasswordPolicy.MinimumLength)
        {
            throw new ArgumentException($"The master password must be at least {PasswordPolicy.MinimumLength} characters.");
        }
    }

    private async Task UseNewPasswordAsync(SecureString password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        (_key, _check) = await DeriveAsync(password, salt).ConfigureAwait(false);
        _salt = salt;
    }

    private async Task OpenAsync(string path, SecureString password)
    {
        byte[] data;
        try
        {
            data = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        }
        catch (FileNotFoundException ex)
        {
            throw new VaultFormatException("The plan file is missing.", ex);
        }

        // The smallest valid file is 56 + 12 + 16 = 84 bytes, which is what an empty ciphertext
        // gives. Anything shorter, or with a different magic, counts as damaged.
        if (data.Length < HeaderSize + NonceSize + TagSize || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new VaultFormatException("The plan file is damaged.");
        }

        var salt = data.AsSpan(8, SaltSize).ToArray();
        var (key, check) = await DeriveAsync(password, salt).ConfigureAwait(false);
        // A check mismatch is reported as a wrong password rather than as damage, so UnlockAsync
        // does not fall back to the backup for it.
        if (!CryptographicOperations.FixedTimeEquals(check, data.AsSpan(8 + SaltSize, CheckSize)))
        {
            throw new InvalidMasterPasswordException();
        }

        var nonce = data.AsSpan(HeaderSize, NonceSize);
        var tag = data.AsSpan(HeaderSize + NonceSize, TagSize);
        var cipher = data.AsSpan(HeaderSize + NonceSize + TagSize);
        var plain = new byte[cipher.Length];
        PlannerProfile? profile;
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // The header is the associated data, so a changed magic, salt or check byte fails
            // authentication here and is reported as damage.
            aes.Decrypt(nonce, cipher, tag, plain, data.AsSpan(0, HeaderSize));
            profile = JsonSerializer.Deserialize<PlannerProfile>(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            throw new VaultFormatException("The plan file is damaged.", ex);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }

        _salt = salt;
        _key = key;
        _check = check;
        Profile = profile ?? throw new VaultFormatException("The plan file is empty.");
    }

    private void Write()
    {
        var header = new byte[HeaderSize];
        Magic.CopyTo(header, 0);
        _salt!.CopyTo(header, 8);
        _check!.CopyTo(header, 8 + SaltSize);

        var plain = JsonSerializer.SerializeToUtf8Bytes(Profile);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(_key!, TagSize))
        {
            aes.Encrypt(nonce, plain, cipher, tag, header);
        }

        CryptographicOperations.ZeroMemory(plain);

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(VaultPath))!);
        var temporary = VaultPath + ".tmp";
        // The data goes to a temporary file and is flushed to disk first, so the existing vault
        // stays whole until the swap below.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(header);
            stream.Write(nonce);
            stream.Write(tag);
            stream.Write(cipher);
            stream.Flush(flushToDisk: true);
        }

        if (File.Exists(VaultPath))
        {
            // File.Replace moves the current vault to the backup path and puts the temporary file
            // in its place.
            File.Replace(temporary, VaultPath, BackupPath);
        }
        else
        {
            File.Move(temporary, VaultPath);
        }
    }

    /// <summary>The AES key and a check value that tells a wrong password from a damaged file.</summary>
    private static Task<(byte[] Key, byte[] Check)> DeriveAsync(SecureString password, byte[] salt)
    {
        var chars = SecureStringUtil.ToChars(password);
        // The password is copied out on the calling thread; PBKDF2 with 600,000 iterations then
        // runs on the thread pool.
        return Task.Run(() =>
        {
            var secret = Encoding.UTF8.GetBytes(chars);
            Array.Clear(chars);
            var master = Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, HashAlgorithmName.SHA256, 32);
            CryptographicOperations.ZeroMemory(secret);
            // One PBKDF2 output feeds two HMACs with different labels, which gives a key and a
            // check that differ; only the check is stored in the header.
            var key = HMACSHA256.HashData(master, "RetirementPlanner vault key"u8);
            var check = HMACSHA256.HashData(master, "RetirementPlanner vault check"u8);
            CryptographicOperations.ZeroMemory(master);
            return (key, check);
        });
    }
}
