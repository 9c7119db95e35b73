using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>A timeline's schema: a built-in one by name, or a new name over a built-in base schema.</summary>
public class V3SchemaResource
{
    public string Name { get; set; }

    public string BaseSchemaName { get; set; }

    public string Version { get; set; }

    /// <summary>The schema, or null when the names give none.</summary>
    public ChangeLogSchema CreateSchema()
    {
        if (string.IsNullOrEmpty(Name))
            return null;
        if (BaseSchemaName == null)
            return ChangeLogSchemas.Get(Name);
        var baseSchema = ChangeLogSchemas.Get(BaseSchemaName);
        return baseSchema == null || ChangeLogSchemas.Get(Name) != null ? null
            : baseSchema.CreateInherited(Name, System.Version.TryParse(Version, out var version) ? version : new System.Version(1, 0, 0, 0));
    }

    public static V3SchemaResource Create(ChangeLogSchema schema) => new() { Name = schema.Type.Name, BaseSchemaName = schema.Type.BaseType?.Name, Version = schema.Version };
}
