namespace Oblatix.ManicTime.Shared.AppSettings;

public enum UpdateOptions
{
    None,
    /// <summary>A null value removes the key instead of storing null.</summary>
    RemoveIfNull
}
