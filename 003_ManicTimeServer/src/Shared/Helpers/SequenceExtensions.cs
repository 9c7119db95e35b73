namespace Oblatix.ManicTime.Shared.Helpers;

public static class SequenceExtensions
{
    /// <summary>A result for each item after the first, made of the item before it and the item.</summary>
    public static IEnumerable<TResult> SelectWithPrevious<T, TResult>(this IEnumerable<T> items, Func<T, T, TResult> select)
    {
        var first = true;
        T previous = default;
        foreach (var item in items)
        {
            if (!first)
                yield return select(previous, item);
            previous = item;
            first = false;
        }
    }
}
