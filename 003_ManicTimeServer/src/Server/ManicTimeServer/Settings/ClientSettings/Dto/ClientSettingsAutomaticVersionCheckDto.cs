/*
 * Carries one nullable flag, so it can hold true, false or nothing.
 */
#nullable enable
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsAutomaticVersionCheckDto
    {
        public bool? Enabled { get; set; }
    }
}
