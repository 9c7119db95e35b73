namespace Oblatix.ManicTime.Server.Security;

/// <summary>What a role is held on: the server, or a team.</summary>
public record ResourceKey(ResourceType Type, string Id)
{
    public static readonly ResourceKey Server = new(ResourceType.Server, "");
}
