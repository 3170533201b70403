using System.Runtime.InteropServices;
using System.Security;

namespace RetirementPlanner.Security;

/// <summary>Reads <see cref="SecureString"/> contents briefly, clearing every copy it makes.</summary>
public static class SecureStringUtil
{
    public static bool AreEqual(SecureString a, SecureString b)
    {
        // Differing lengths return before either string is copied out.
        if (a.Length != b.Length)
        {
            return false;
        }

        var left = ToChars(a);
        var right = ToChars(b);
        try
        {
            return left.AsSpan().SequenceEqual(right);
        }
        finally
        {
            Array.Clear(left);
            Array.Clear(right);
        }
    }

    /// <summary>Copies the characters out; the caller clears the array when done.</summary>
    internal static char[] ToChars(SecureString value)
    {
        // Sized to Length, so the terminator in the unmanaged copy is never read.
        var chars = new char[value.Length];
        // The unmanaged copy is zeroed and freed in finally. Only the returned array outlives this
        // call.
        var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
        try
        {
            Marshal.Copy(pointer, chars, 0, chars.Length);
            return chars;
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }
}
