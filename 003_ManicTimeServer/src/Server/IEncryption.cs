namespace Oblatix.ManicTime.Server;

/// <summary>Encryption of secrets kept in settings; DecryptOrNull gives null for what it can't decrypt.</summary>
public interface IEncryption
{
    string Encrypt(string value);

    /// <summary>
    /// Counterpart of Encrypt; use DecryptOrNull where the input may not decrypt.
    /// </summary>
    string Decrypt(string value);

    string DecryptOrNull(string value);
}
