namespace Oblatix.ManicTime.Server;

/// <summary>The installation's string cipher (TripleDesCipher, Base64 text) under its key (<see cref="Security.EncryptionKey"/>).</summary>
public static class bv
{
    /// <summary>Encrypts.</summary>
    public static string bvp(string value) => TripleDesCipher.Encrypt(value);

    /// <summary>Decrypts.</summary>
    public static string bvq(string value) => TripleDesCipher.Decrypt(value);
}
