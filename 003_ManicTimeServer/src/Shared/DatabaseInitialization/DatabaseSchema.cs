using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

/// <summary>
/// Tables of one part of the server, in versions: <see cref="Versions"/>[n] holds the statements that take the
/// schema from version n to n + 1.
/// </summary>
public record DatabaseSchema(string Name, DatabaseTypes DatabaseType, Func<IDatabaseProvider, string[]>[] Versions)
{
    public int LatestVersion => Versions.Length;
}
