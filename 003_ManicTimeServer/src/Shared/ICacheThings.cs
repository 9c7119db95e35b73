namespace Oblatix.ManicTime.Shared;

/// <summary>A service that keeps data in memory and can let go of it.</summary>
public interface ICacheThings
{
    void ClearCache();
}
