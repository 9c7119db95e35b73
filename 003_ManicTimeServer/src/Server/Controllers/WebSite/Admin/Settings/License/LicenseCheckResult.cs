/*
 * Carries the outcome of checking a license name and key: an error text when the check fails,
 * otherwise the free-upgrade expiry date and the license quantity.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    public class LicenseCheckResult
    {
        public string ErrorMessage { get; }
        public DateTime? FreeUpgradeExpirationDate { get; }
        public int? Quantity { get; }
        
        public LicenseCheckResult(string errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
        {
            ErrorMessage = errorMessage;
            FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
            Quantity = quantity;
        }

        /// <summary>
        /// Shared instances. Null leaves every field null, and Check returns it to callers without
        /// settings rights, so a null ErrorMessage alone does not prove success.
        /// </summary>
        public static LicenseCheckResult Null = new LicenseCheckResult(null, null, null);
        public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", null, null);
        public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", null, null);
    }
}
