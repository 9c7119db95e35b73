/*
 * Immutable record of one user's screenshot in one environment, identified by a storage ID and
 * ordered by a sequence number. CreateNew generates a GUID storage ID and then calls
 * CreateNewWithStorageId. Update builds a replacement that keeps the identity fields and Timestamp
 * but takes a new time and sequence. Every factory stamps UpdatedUtcTime with the current UTC
 * time.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Screenshots;

public class ScreenshotDocument
{
	public string UserId { get; }
	public string EnvironmentId { get; }
	public string StorageId { get; }
	public DateTimeOffset ScreenshotTime { get; }
	public long Sequence { get; }
	/// <summary>
	/// The factories always start this as null. Only the constructor sets a value, and Update
	/// carries it forward.
	/// </summary>
	public RandomSequence? Timestamp { get; }

	public DateTime UpdatedUtcTime { get; }

	public ScreenshotDocument(string userId, string environmentId, string storageId, DateTimeOffset screenshotTime, long sequence, RandomSequence? timestamp, DateTime updatedUtcTime)
	{
		UserId = userId;
		EnvironmentId = environmentId;
		StorageId = storageId;
		ScreenshotTime = screenshotTime;
		Sequence = sequence;
		Timestamp = timestamp;
		UpdatedUtcTime = updatedUtcTime;
	}

	public static ScreenshotDocument CreateNew(string userId, string environmentId, DateTimeOffset screenshotTime, long sequence)
	{
		return CreateNewWithStorageId(userId, environmentId, Guid.NewGuid().ToString(), screenshotTime, sequence);
	}

	public static ScreenshotDocument CreateNewWithStorageId(string userId, string environmentId, string storageId, DateTimeOffset screenshotTime, long sequence)
	{
		return new ScreenshotDocument(userId, environmentId, storageId, screenshotTime, sequence, null, DateTime.UtcNow);
	}
	
	public static ScreenshotDocument Update(ScreenshotDocument document, DateTimeOffset screenshotTime, long sequence)
	{
		return new ScreenshotDocument(document.UserId, document.EnvironmentId, document.StorageId, screenshotTime, sequence, document.Timestamp, DateTime.UtcNow);
	}
}
