using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Reporting;

public static class ReportHelper
{
    /// <summary>The hash of a group's key, the same whatever its letter case.</summary>
    public static string CreateKeyHash(string key) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key.ToLowerInvariant()))).ToLowerInvariant();
}
