using System.Security.Cryptography;
using System.Text;

namespace SolvaRia.Utils.Utils;

public static class StringExtensions
{
    /// <summary>
    /// SHA-512 of the string's UTF-8 bytes, as lower-case hex.
    /// </summary>
    public static string GetSha512HashStringLower(this string value)
    {
        return Convert.ToHexStringLower(SHA512.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
