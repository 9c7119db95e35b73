/*
 * Maps an updating flag to the status text "Updating", or to null.
 */
namespace Oblatix.ManicTime.Server.Controllers.Api;

public static class TimelineUpdateState
{
	public static string? Get(bool isUpdating) => isUpdating ? "Updating" : null;
}
