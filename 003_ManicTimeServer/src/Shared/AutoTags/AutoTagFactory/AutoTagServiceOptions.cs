namespace Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory;

public class AutoTagServiceOptions
{
    /// <summary>Leaves out the time the user's tag timeline has tagged already.</summary>
    public bool ExcludeTaggedTime { get; init; } = true;
}
