/*
 * Carries one optional password string, which may be null.
 */
#nullable enable
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsDatabaseDto
    {
        public string? ForcedPassword { get; set; }
    }
}
