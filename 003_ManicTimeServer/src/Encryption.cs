using Autofac;
using Oblatix.ManicTime.Server;
using System.Security.Cryptography;

class EncryptionModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<Encryption>().As<IE>().SingleInstance();
    }
}

class Encryption : IE
{
    public string E(string value)
    {
        return TripleDesCipher.Encrypt(value);
    }

    public string D(string value)
    {
        return TripleDesCipher.Decrypt(value);
    }

    public string? DOrNull(string value)
    {
        try
        {
            return D(value);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }
}
