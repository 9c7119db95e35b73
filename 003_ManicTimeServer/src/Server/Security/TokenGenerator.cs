using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>Random secrets for links, tokens and cookies.</summary>
public class TokenGenerator
{
    public string Generate() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
