/*
 * Nests optional proxy settings under a connection object; Proxy may be null.
 */
#nullable enable
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsConnectionDto
    {
        public ClientSettingsConnectionProxyDto? Proxy { get; set; }
    }
}
