using System.Net;

namespace Oblatix.ManicTime.Server.Setup.Pages;

/// <summary>The setup app's pages.</summary>
public static class Urls
{
    public static string Index() => "/";

    public static string Error(string message, string returnUrl) => $"/error?message={WebUtility.UrlEncode(message)}&returnUrl={returnUrl}";

    public static string DatabaseProviders(string returnUrl = "") => WithReturnUrl("/databaseProviders", returnUrl);

    public static string DatabaseAdministratorCredentials(string returnUrl = "") => WithReturnUrl("/databaseAdminCredentials", returnUrl);

    public static string DatabaseSettings(string returnUrl = "", bool newDb = false) => WithReturnUrl(newDb ? "/databaseSettings?newDb=true" : "/databaseSettings", returnUrl);

    public static string ConnectionStrings(string returnUrl = "") => WithReturnUrl("/connectionStrings", returnUrl);

    private static string WithReturnUrl(string url, string returnUrl)
    {
        return string.IsNullOrEmpty(returnUrl) ? url : url + (url.Contains('?') ? "&" : "?") + "returnUrl=" + WebUtility.UrlEncode(returnUrl);
    }
}
