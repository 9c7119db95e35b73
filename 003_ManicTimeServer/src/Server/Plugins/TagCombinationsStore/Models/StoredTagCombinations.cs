/*
 * Defines the stored set of tag combinations with its custom data and ETag, and a document twin
 * that converts to and from it.
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

public record StoredTagCombinations(
  IReadOnlyList<StoredTagCombination> TagCombinations,
  string CustomData,
  string ETag);

public record StoredTagCombinationsDocument(
  IReadOnlyList<StoredTagCombinationDocument> TagCombinations,
  string CustomData,
  string ETag)
{
  public static StoredTagCombinationsDocument? ToDocument(StoredTagCombinations? storedTagCombinations)
  {
    // Null in gives null out; otherwise each combination goes through its own converter into a new
    // array, while CustomData and ETag are passed along as they are.
    if (storedTagCombinations is not null)
    {
      return new StoredTagCombinationsDocument(
        storedTagCombinations.TagCombinations.Select(StoredTagCombinationDocument.ToDocument).ToArray(),
        storedTagCombinations.CustomData,
        storedTagCombinations.ETag);
    }

    return null;
  }

  static public StoredTagCombinations? FromDocument(StoredTagCombinationsDocument? storedTagCombinationsDocument)
  {
    if (storedTagCombinationsDocument != null)
    {
      return new StoredTagCombinations(
        storedTagCombinationsDocument.TagCombinations.Select(a => a.FromDocument()).ToArray(),
        storedTagCombinationsDocument.CustomData,
        storedTagCombinationsDocument.ETag);
    }
    return null;
  }
}
