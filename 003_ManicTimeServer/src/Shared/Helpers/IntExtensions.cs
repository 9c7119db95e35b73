namespace Oblatix.ManicTime.Shared.Helpers;

public static class IntExtensions
{
    /// <summary>The numbers from this one up to <paramref name="last"/>, both included.</summary>
    public static IEnumerable<int> Through(this int first, int last) => Enumerable.Range(first, Math.Max(0, last - first + 1));
}
