/*
 * Mutable document form of a tag combination list that maps back to TagCombinationList and builds
 * and splits a comma-joined plugin id and ETag index.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

public class TagCombinationListDocument
{
  public TagCombinationListDocument(int? ownerId, string pluginId, StoredTagCombinationsDocument? tagCombinations, string eTag, string? timestamp, DateTime updatedUtcTime)
  {
    OwnerId = ownerId;
    PluginId = pluginId;
    TagCombinations = tagCombinations;
    ETag = eTag;
    Timestamp = timestamp;
    UpdatedUtcTime = updatedUtcTime;
  }

  public int? OwnerId { get; set; }

  public string PluginId { get; set; }

  public StoredTagCombinationsDocument? TagCombinations { get; set; }

  public string? ETag { get; set; }

  public string? Timestamp { get; set; }

  public DateTime UpdatedUtcTime { get; set; }

  public TagCombinationList CreateFromDocument()
  {
    // ETag becomes the list's DataTimestamp, reversing CreateDocument, and the Timestamp string is
    // parsed back into a RandomSequence.
    return new TagCombinationList(
      OwnerId,
      PluginId,
      StoredTagCombinationsDocument.FromDocument(TagCombinations),
      ETag,
      RandomSequence.Parse(Timestamp),
      UpdatedUtcTime);
  }

  public static string GetComputedIndex(string pluginId, string eTag)
  {
    // For example pluginId "p1" and eTag "5" give "p1,5".
    return pluginId + "," + eTag;
  }

  public static string GetPluginIdFromComputedIndex(string computedIndex)
  {
    return GetValueFromComputedIndex(computedIndex, 0);
  }

  public static string GetETagComputedIndex(string computedIndex)
  {
    return GetValueFromComputedIndex(computedIndex, 1);
  }

  private static string GetValueFromComputedIndex(string computedIndex, int index)
  {
    // Splits on every comma, so parts come back intact only if the plugin id holds no comma; with
    // no comma at all, index 1 is out of range.
    return computedIndex.Split(',')[index];
  }
}
