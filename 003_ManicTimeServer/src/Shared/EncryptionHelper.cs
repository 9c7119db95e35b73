using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared;

/// <summary>Encrypts the secrets kept with users and in client settings.</summary>
public static class EncryptionHelper
{
    public static string Encrypt(string value) => bv.bvp(value);

    public static string Decrypt(string value) => bv.bvq(value);
}
