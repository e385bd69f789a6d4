using System;
using System.Security.Cryptography;

public static class SharedUtils
{
    /// <summary>A random string of length upper-case hexadecimal digits, e.g. "D6512A".</summary>
    public static string GenerateUpperHex(int length)
    {
        var bytes = RandomNumberGenerator.GetBytes((length + 1) / 2);
        return Convert.ToHexString(bytes).Substring(0, length);
    }
}
