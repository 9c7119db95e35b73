using System.Data.Common;

namespace Oblatix.ManicTime.Shared.Databases;

/// <summary>What differs between the database servers: the connection and the column types.</summary>
public interface IDatabaseProvider
{
    string Name { get; }

    /// <summary>Type of a text column that is part of a key or searched.</summary>
    string KeyTextType { get; }

    /// <summary>Type of a text column of any length.</summary>
    string TextType { get; }

    DbConnection CreateConnection(string connectionString);

    Task<bool> TableExistsAsync(DbConnection connection, string tableName, CancellationToken cancellationToken);

    /// <summary>Lets go of pooled connections, so that a database file or server database can be changed.</summary>
    void ClearPools();
}
