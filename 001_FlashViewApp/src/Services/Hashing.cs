using System.Security.Cryptography;
using System.Text;

namespace FlashView.App.Services;

public static class Hashing
{
    /// <summary>SHA-1 of the UTF-8 text as 40 lower-case hex digits (cache file names and keys).</summary>
    public static string Sha1Hex(string text) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));
}
