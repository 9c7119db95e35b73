/*
 * Builds the setup summary card for the license. It loads English translations and gets the
 * current license status from a source resolved through the setup database's service provider. It
 * turns that status into a title, a kind label, an HTML description and a link to the license
 * page. The final flag is true when there is no license or its kind equals the Home kind.
 */
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;
using System.Text;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.SetLicense
{
    public class SetLicenseConfigSummary : IConfigSummary
    {
        private readonly TranslationService _translationService;
        private readonly ISetupDatabaseServiceProvider _setupDatabaseServiceProvider;
        
        public SetLicenseConfigSummary(TranslationService translationService, ISetupDatabaseServiceProvider setupDatabaseServiceProvider)
        {
            _translationService = translationService;
            _setupDatabaseServiceProvider = setupDatabaseServiceProvider;
        }
        
        public async Task<ConfigSummaryViewModel> GetViewModelAsync(CancellationToken cancellationToken)
        {
            var translation = await _translationService.GetTranslationWithoutInvoice("en", cancellationToken);
            // GetRequiredService throws if no ILicenseInformationSource is registered. A null
            // status is treated as having no license, and it drives the label, the description and
            // the final flag.
            var licenseStatus = _setupDatabaseServiceProvider.GetRequiredService<ILicenseInformationSource>().GetLicenseStatus();
                
                
            // A null status gives the no-license text and Trial gives the trial text. Any other
            // kind, including Home, gives the professional text.
            return new ConfigSummaryViewModel(translation.Mapper.GetValueOrDefault("setup.licenseTitle"),
                    licenseStatus == null ? translation.Mapper.GetValueOrDefault("setup.noLicense")
                    : licenseStatus.License.Kind == LicenseKind.Trial ? translation.Mapper.GetValueOrDefault("administration.license.trialLicense")
                    : translation.Mapper.GetValueOrDefault("administration.license.professionalLicense"),
                    GetDescription(translation, licenseStatus),
                    (n) => n.NavigateTo(Urls.License()),
                    translation.Mapper.GetValueOrDefault("setup.licenseButtonText"),
                    licenseStatus == null || licenseStatus.License.Kind == KnownLicenses.Home.Kind);
        }

        /// <summary>
        /// Each field that is present is added as a translated label followed by a bolded value, so
        /// a null status yields an empty string. For example, an edition with 5 users and no
        /// upgrade date gives "&lt;name label&gt;:
        /// &lt;b&gt;edition&lt;/b&gt;&lt;br/&gt;&lt;quantity label&gt;: &lt;b&gt;5&lt;/b&gt;".
        /// </summary>
        private string GetDescription(Translation translation, LicenseStatus? licenseInformation)
        {
            var builder = new StringBuilder();

            if (licenseInformation?.License.EditionDescription != null)
            {
                builder.Append(translation.Mapper.GetValueOrDefault("name"));
                builder.Append(": ");
                builder.Append("<b>");
                builder.Append(licenseInformation.License.EditionDescription);
                builder.Append("</b>");
                builder.Append("<br/>");
            }

            if (licenseInformation?.Terms.FreeUpgradeExpirationDate != null)
            {
                builder.Append(translation.Mapper.GetValueOrDefault("administration.license.freeUpgradeExpirationDate"));
                builder.Append(": ");
                builder.Append("<b>");
                // The pattern writes the weekday, full month name, two-digit day and four-digit
                // year, with names taken from the current culture.
                builder.Append(licenseInformation.Terms.FreeUpgradeExpirationDate.Value.ToString("dddd, MMMM dd yyyy"));
                builder.Append("</b>");
                builder.Append("<br/>");
            }

            if (licenseInformation?.Terms.NumberOfUsers != null)
            {
                builder.Append(translation.Mapper.GetValueOrDefault("administration.license.quantity"));
                builder.Append(": ");
                builder.Append("<b>");
                builder.Append(licenseInformation.Terms.NumberOfUsers.Value.ToString());
                // The quantity line has no trailing <br/> because it is always the last line.
                builder.Append("</b>");
            }

            return builder.ToString();
        }
    }
}
