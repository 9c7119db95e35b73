namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>A named value a client keeps with its timeline; the hash tells a client whether its copy is current.</summary>
public record TimelineProperty(string Name, string Value, string ValueHash, bool IsPublic)
{
    public static TimelineProperty Create(string name, string value, string valueHash, bool isPublic) => new(name, value, valueHash, isPublic);
}
