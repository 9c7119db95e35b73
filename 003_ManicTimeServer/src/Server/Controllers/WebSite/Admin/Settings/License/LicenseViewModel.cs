/*
 * Response for reading the current license. For a trial only LicenseType and Quantity are filled,
 * and the other fields stay null.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseViewModel
    {
        public string LicenseType { get; set; }
        public string LicenseName { get; set; }
        public string LicenseKey { get; set; }
        public DateTime? FreeUpgradeExpirationDate { get; set; }
        public int? Quantity { get; set; }
    }
}
