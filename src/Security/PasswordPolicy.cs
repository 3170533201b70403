/*
 * Rates a password only once it reaches 16 characters: one point for each character kind beyond
 * the first, plus one point at 20 characters and another at 28. The copied characters are cleared
 * afterwards.
 */
using System.Security;

namespace RetirementPlanner.Security;

public enum PasswordStrength
{
    TooShort,
    Weak,
    Fair,
    Strong,
    Excellent
}

/// <summary>Rates a master password from its length and the kinds of characters it mixes.</summary>
public static class PasswordPolicy
{
    public const int MinimumLength = 16;

    public static PasswordStrength Estimate(SecureString password)
    {
        // The length is read from the secure string itself, so a short password is never copied
        // out.
        if (password.Length < MinimumLength)
        {
            return PasswordStrength.TooShort;
        }

        var chars = SecureStringUtil.ToChars(password);
        try
        {
            var kinds = (chars.Any(char.IsLower) ? 1 : 0)
                + (chars.Any(char.IsUpper) ? 1 : 0)
                + (chars.Any(char.IsDigit) ? 1 : 0)
                + (chars.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            // Example: 22 characters mixing lowercase, uppercase and digits score 2 + 1 = 3, which
            // is Strong.
            var score = Math.Max(0, kinds - 1)
                + (chars.Length >= 20 ? 1 : 0)
                + (chars.Length >= 28 ? 1 : 0);
            return score switch
            {
                <= 1 => PasswordStrength.Weak,
                2 => PasswordStrength.Fair,
                3 => PasswordStrength.Strong,
                _ => PasswordStrength.Excellent
            };
        }
        finally
        {
            Array.Clear(chars);
        }
    }
}
