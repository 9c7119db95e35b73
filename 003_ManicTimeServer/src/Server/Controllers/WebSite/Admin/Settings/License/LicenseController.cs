/*
 * Serves the admin license settings under ui-api/license. It reads the stored license, checks a
 * candidate name and key without saving them, and saves either a trial or a full license. Reading
 * goes through WebSiteLicenseReader, checking through LicenseDataProviderBase and writing through
 * WebSiteLicenseWriter, all resolved from the service provider in the constructor. Each action
 * first consults the caller's authorization token, and Get and Check answer callers without rights
 * with an empty result rather than an error.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License
{
    [Route("ui-api/license")]
    public class LicenseController : Controller
    {
        private readonly LicenseDataProviderBase _licenseDataProvider;
        private readonly WebSiteLicenseReader _licenseReader;
        private readonly WebSiteLicenseWriter _licenseWriter;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

        public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
        {
            _licenseDataProvider = serviceProvider.GetRequiredService<LicenseDataProviderBase>();
            _licenseWriter = serviceProvider.GetRequiredService<WebSiteLicenseWriter>();
            _licenseReader = serviceProvider.GetRequiredService<WebSiteLicenseReader>();
            _authorizationTokenAccessor = authorizationTokenAccessor;
        }

        [Authorize]
        [HttpGet()]
        public LicenseViewModel Get()
        {
            // Without EditSettings the action returns null instead of a failure status.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            {
                return null;
            }

            var license = _licenseReader.GetLicense();

            // A missing stored license also yields null, so the body alone does not show whether
            // the license or the rights were missing.
            if (license == null)
            {
                return null;
            }

            // A trial exposes only its quantity, and its name, key and upgrade date stay null.
            if (license.Type.Edition == LicenseEditionType.Trial)
            {
                return new LicenseViewModel
                {
                    LicenseType = "trial",
                    Quantity = license.LicenseKey.Quantity
                };
            }

            // The free-upgrade date is date-only and is widened to a DateTime at midnight through
            // TimeOnly.MinValue, with no DateTimeKind set.
            return new LicenseViewModel
            {
                LicenseType = "license",
                LicenseName = license.Type.Name,
                LicenseKey = license.Type.Key,
                FreeUpgradeExpirationDate = license.LicenseKey.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue),
                Quantity = license.LicenseKey.Quantity,
            };
        }
        
        [Authorize]
        [HttpGet()]
        [Route("check")]
        public LicenseCheckResult Check(string licenseName, string licenseKey)
        {
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            {
                return LicenseCheckResult.Null;
            }

            // Both inputs are trimmed so that surrounding whitespace does not fail the lookup, and
            // a null input stays null. A null result means the pair was not recognized.
            var result = _licenseDataProvider.GetLicenseKeyInformation(licenseName?.Trim(), licenseKey?.Trim());

            if (result == null)
            {
                return LicenseCheckResult.InvalidLicenseKey;
            }

            // Expiry is tested only once the key is recognized, so an unknown key reports Invalid,
            // never Expired.
            if (result.HasExpired)
            {
                return LicenseCheckResult.Expired;
            }

            // On success ErrorMessage is null, and the date is widened to midnight as in Get.
            return new LicenseCheckResult(null, result.FreeUpgradeExpirationDate?.ToDateTime(TimeOnly.MinValue), result.Quantity);
        }
        
        [Authorize]
        [HttpPost()]
        public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
        {
            // A token granted ModifyNotAllowed turns the post into a silent no-op. This test comes
            // before the EditSettings assertion, so such callers never reach it.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                return;
            }
            
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

            LicenseInformation licenseInformation;

            // Any LicenseType other than the exact lowercase strings trial and license returns
            // without writing anything.
            switch (viewModel.LicenseType)
            {
                case "trial":
                    licenseInformation = LicenseInformation.Trial;
                    break;
                case "license":
                    // Name and key are passed exactly as submitted, with no trimming here.
                    licenseInformation = LicenseInformation.Create(viewModel.LicenseName, viewModel.LicenseKey);
                    break;
                default:
                    return;
            }

            await _licenseWriter.WriteLicenseAsync(licenseInformation, cancellationToken).ConfigureAwait(false);
        }
    }
}
