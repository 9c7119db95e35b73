/*
 * Pairs a user ID with a storage ID, both defaulting to empty strings.
 */
namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotEnvironmentData
{
	public string UserId { get; set; } = "";
	public string StorageId { get; set; } = "";
}
