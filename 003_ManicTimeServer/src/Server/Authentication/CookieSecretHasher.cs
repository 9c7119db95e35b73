using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Authentication;

/// <summary>What a sign-in cookie carries of the user's cookie secret.</summary>
public static class CookieSecretHasher
{
    public static string Hash(string cookieSecret) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(cookieSecret ?? "")));
}
