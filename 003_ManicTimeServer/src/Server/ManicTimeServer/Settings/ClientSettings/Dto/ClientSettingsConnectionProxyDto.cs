/*
 * Holds optional proxy credentials, and either string may be null independently.
 */
#nullable enable
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsConnectionProxyDto
    {
        public string? Username { get; set; }

        public string? Password { get; set; }
    }
}
