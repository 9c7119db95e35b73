namespace Oblatix.ManicTime.Server;

/// <summary>Encryption of secrets kept in settings: E encrypts, D decrypts, DOrNull decrypts or gives null.</summary>
public interface IE
{
    string E(string value);

    string D(string value);

    string DOrNull(string value);
}
