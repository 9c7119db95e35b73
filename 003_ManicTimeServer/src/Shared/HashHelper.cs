using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
    /// <summary>A short name of an icon (base64 image data), by which the web UI asks for it and caches it.</summary>
    public static string GetIconHash(string icon) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(icon))).ToLowerInvariant();

    /// <summary>The SHA-256 hash of the text's UTF-8 bytes, in base64: the ETag of a content.</summary>
    public static string GetHashAsBase64String(this string value) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
