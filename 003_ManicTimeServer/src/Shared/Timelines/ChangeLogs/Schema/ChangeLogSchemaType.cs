namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>A schema's name ("ManicTime/Applications") and the schema it extends.</summary>
public record ChangeLogSchemaType(string Name, ChangeLogSchemaType BaseType)
{
    public bool IsOrInherits(string name) => Name == name || BaseType != null && BaseType.IsOrInherits(name);
}
