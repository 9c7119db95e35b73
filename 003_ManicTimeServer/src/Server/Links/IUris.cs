namespace Oblatix.ManicTime.Server.Links;

/// <summary>Absolute addresses of the server's resources, for the links of API resources.</summary>
public interface IUris
{
    string Get(string relativePath);
}
