/*
 * Request body for saving a license, where LicenseType selects either trial or license.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicensePostViewModel
{
    public string LicenseType { get; set; }
    public string LicenseName { get; set; }
    public string LicenseKey { get; set; }
}
