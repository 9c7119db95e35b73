/*
 * Nests optional zoom settings under the day view; Zoom may be null.
 */
#nullable enable
namespace Oblatix.ManicTime.Server.ClientSettings.Dto
{
    public class ClientSettingsDayViewDto
    {
        public ClientSettingsZoomDto? Zoom { get; set; }
    }
}
