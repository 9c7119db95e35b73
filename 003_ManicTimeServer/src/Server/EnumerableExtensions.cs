/*
 * Extension methods report whether a list, collection or string is null or empty;
 * NotNullWhen(false) tells nullable analysis that a false result means the argument is non-null.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server {
  public static class EnumerableExtensions {
    public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T>? collection) {
      return collection == null || collection.Count == 0;
    }

    public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this ICollection<T>? collection) {
      return collection == null || collection.Count == 0;
    }

    /// <summary>
    /// Whitespace-only strings such as " " return false, since only null or length zero count.
    /// </summary>
    public static bool IsNullOrEmpty([NotNullWhen(false)] this string? value) {
      return string.IsNullOrEmpty(value);
    }
  }
}
