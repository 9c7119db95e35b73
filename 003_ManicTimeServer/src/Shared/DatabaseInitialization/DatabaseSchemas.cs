using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.DatabaseInitialization;

public static class DatabaseSchemas
{
    public static readonly DatabaseSchema Settings = new("Settings", DatabaseTypes.Core, new Func<IDatabaseProvider, string[]>[]
    {
        p => new[]
        {
            $"CREATE TABLE Settings (ScopeType {p.KeyTextType} NOT NULL, ScopeId {p.KeyTextType} NOT NULL, Content {p.TextType} NOT NULL, PRIMARY KEY (ScopeType, ScopeId))"
        }
    });

    public static readonly DatabaseSchema Document = new("Document", DatabaseTypes.Core, new Func<IDatabaseProvider, string[]>[]
    {
        p => new[]
        {
            $"CREATE TABLE Documents (DocumentType {p.KeyTextType} NOT NULL, Id {p.KeyTextType} NOT NULL, IndexValue {p.KeyTextType} NULL, " +
            $"Owner {p.KeyTextType} NULL, KeyValue {p.KeyTextType} NULL, Timestamp {p.KeyTextType} NULL, UpdatedUtcTime {p.KeyTextType} NULL, " +
            $"Content {p.TextType} NOT NULL, PRIMARY KEY (DocumentType, Id))",
            "CREATE INDEX IX_Documents_IndexValue ON Documents (DocumentType, IndexValue)"
        }
    });

    public static readonly DatabaseSchema[] All = { Settings, Document };
}
