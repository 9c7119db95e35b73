using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// The installation's TripleDES key and IV, made on first start and kept in the data folder (Encryption.key):
/// secrets that the server encrypted can be read again after a restart.
/// </summary>
public static class EncryptionKey
{
    public static void Initialize(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        var path = Path.Combine(dataDir, "Encryption.key");
        if (!File.Exists(path))
        {
            var material = RandomNumberGenerator.GetBytes(32);
            try
            {
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                file.Write(System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(material)));
            }
            catch (IOException) when (File.Exists(path))
            {
            }
        }
        var bytes = Convert.FromBase64String(File.ReadAllText(path).Trim());
        TripleDesCipher.SetKey(bytes[..24]);
        TripleDesCipher.SetIv(bytes[24..32]);
    }
}
