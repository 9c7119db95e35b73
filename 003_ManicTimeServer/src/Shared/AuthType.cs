namespace Oblatix.ManicTime.Shared;

/// <summary>The values of web.authentication.type, and of a client's server authentication type.</summary>
public static class AuthType
{
    public const string ManicTime = "ManicTime";
    public const string Windows = "Windows";
}
