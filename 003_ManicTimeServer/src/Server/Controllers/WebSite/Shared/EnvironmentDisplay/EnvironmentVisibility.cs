/*
 * Names the two visibility strings that environment display items store.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public static class EnvironmentVisibility
{
public static string Visible = "visible";
public static string Hidden = "hidden";
}
