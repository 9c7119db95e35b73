namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>What the database keeps beside a document's content.</summary>
public record DocumentMetadata(string Id, string Index, string Owner, string Key, string Timestamp, DateTime UpdatedUtcTime);
