namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>What a timeline's change log holds: the entities of its base schema (Group or GroupList).</summary>
public record ChangeLogSchema(ChangeLogSchemaType Type, string Version)
{
    public ChangeLogSchema CreateInherited(string typeName, Version version) => new(new ChangeLogSchemaType(typeName, Type), version.ToString());
}
