using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
    /// <summary>A short name of an icon (base64 image data), by which the web UI asks for it and caches it.</summary>
    public static string GetIconHash(string icon) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(icon))).ToLowerInvariant();

    public static string GetHashAsBase64String(string value) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
