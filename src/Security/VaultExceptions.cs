namespace RetirementPlanner.Security;

/// <summary>The master password does not open the vault.</summary>
public sealed class InvalidMasterPasswordException : Exception
{
    /// <summary>
    /// Raised when the derived check value does not match, before any decryption is tried.
    /// </summary>
    public InvalidMasterPasswordException()
        : base("Incorrect master password.")
    {
    }
}

/// <summary>The vault file cannot be read, and no backup could stand in for it.</summary>
public sealed class VaultFormatException : Exception
{
    /// <summary>
    /// Callers of UnlockAsync see this only when the backup failed to open as well.
    /// </summary>
    public VaultFormatException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
