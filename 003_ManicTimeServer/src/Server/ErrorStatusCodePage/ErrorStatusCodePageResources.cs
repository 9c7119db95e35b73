/*
 * Loads the embedded HTML error page template once, when the class is first used.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.ErrorStatusCodePage;

public static class ErrorStatusCodePageResources
{
    public static readonly string Error = ResourceHelper.GetStringResourceByFullName("Oblatix.ManicTime.Server.ErrorStatusCodePage.Error.html");
}
