namespace Oblatix.ManicTime.Shared.Helpers;

public static class EnumerableHelper
{
    public static IEnumerable<T[]> Batch<T>(IEnumerable<T> items, int batchSize) => items.Chunk(batchSize);
}
