namespace Oblatix.ManicTime.Server.Security;

/// <summary>Whether a desktop client's account, as a deployment file names it, can sign in.</summary>
public enum ClientValidStatus
{
    Success,
    Invalid,
    /// <summary>
    /// Kept apart from Invalid so a wrong password can be reported separately.
    /// </summary>
    BadPassword
}
