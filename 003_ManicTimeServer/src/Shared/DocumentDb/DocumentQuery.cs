namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>Which documents of a type: all, or those with the given ids and/or indexes.</summary>
public record DocumentQuery(string[] Ids, string[] Indexes)
{
    public static readonly DocumentQuery All = new(null, null);

    public DocumentQuery WithIds(params string[] ids) => this with { Ids = ids };

    public DocumentQuery WithIndex(string index) => this with { Indexes = new[] { index } };

    public DocumentQuery WithIndexes(params string[] indexes) => this with { Indexes = indexes };
}
