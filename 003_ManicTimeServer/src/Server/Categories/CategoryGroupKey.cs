namespace Oblatix.ManicTime.Server.Categories;

/// <summary>Names a group (an application, a document...) in any timeline: its schema and the hash of its key.</summary>
public record CategoryGroupKey(string SchemaName, string KeyHash);
