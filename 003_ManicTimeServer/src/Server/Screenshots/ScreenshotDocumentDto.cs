/*
 * Serializable form of a screenshot document with settable properties. It also has helpers that
 * join a user ID and an environment ID into one slash-separated key and read either part back.
 */
namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotDocumentDto
{
	public string UserId { get; set; } = "";

	public string EnvironmentId { get; set; } = "";
	public string StorageId { get; set; } = "";
	public long Sequence { get; set; }

	public DateTimeOffset ScreenshotTime { get; set; } // this should always be local time

	public DateTime UpdatedUtcTime { get; set; }

	public static string CreateComputedId(string userId, string environmentId)
	{
		return $"{userId}/{environmentId}";
	}
	
	public static string GetEnvironmentIdFromComputedId(string computedId)
	{
		return GetValueFromComputedId(computedId, 1);
	}
	
	public static string GetUserIdFromComputedId(string computedId)
	{
		return GetValueFromComputedId(computedId, 0);
	}
	
	/// <summary>
	/// Splits on each slash and picks one part: "u1/e2" gives "u1" at index 0 and "e2" at index 1.
	/// </summary>
	private static string GetValueFromComputedId(string computedId, int index)
	{
		return computedId.Split('/')[index];
	}

	public string? Timestamp { get; set; }
}
