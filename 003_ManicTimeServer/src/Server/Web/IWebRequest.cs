namespace Oblatix.ManicTime.Server.Web;

public interface IWebRequest
{
    /// <summary>The client API version the request asks for.</summary>
    int ApiVersion { get; }

    /// <summary>The address the request came from.</summary>
    string ClientAddress { get; }
}
