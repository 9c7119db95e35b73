namespace Oblatix.ManicTime.Shared.Helpers;

public static class EnumerableHelper
{
    public static IEnumerable<T[]> Batch<T>(IEnumerable<T> items, int batchSize) => items.Chunk(batchSize);

    /// <summary>Does the action with each item; none when the items are null.</summary>
    public static void Each<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items ?? Enumerable.Empty<T>())
            action(item);
    }

    public static void Each<T>(this IEnumerable<T> items, Action<T, int> action)
    {
        var index = 0;
        foreach (var item in items)
            action(item, index++);
    }
}
