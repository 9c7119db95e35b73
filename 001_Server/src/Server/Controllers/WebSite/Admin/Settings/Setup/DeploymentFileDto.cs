/*
 * Shapes the client deployment settings file as an _override marker plus optional server and paths
 * sections.
 */
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

public class DeploymentFileDto
{
    public string? _override { get; set; }

    public ClientSettingsServerDto? Server { get; set; }
    public ClientSettingsPathsDto? Paths { get; set; }
}
