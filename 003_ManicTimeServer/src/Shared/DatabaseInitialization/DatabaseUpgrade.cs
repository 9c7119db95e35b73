namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

/// <summary>What this run did to a schema: from which version (null: the schema was made new) to which.</summary>
public record DatabaseUpgrade(int? FromVersion, int ToVersion);
