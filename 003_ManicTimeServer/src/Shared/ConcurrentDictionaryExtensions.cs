using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared;

public static class ConcurrentDictionaryExtensions
{
    /// <summary>Removes the given entries, each only while its key still holds the same value.</summary>
    public static void RemoveRange<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
    {
        foreach (var item in items.ToArray())
            dictionary.TryRemove(item);
    }
}
