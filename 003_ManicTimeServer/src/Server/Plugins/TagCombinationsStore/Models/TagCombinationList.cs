/*
 * Holds one plugin's tag combination list and converts it into a TagCombinationListDocument.
 */
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

public record TagCombinationList(
  int? OwnerId,
  string PluginId,
  StoredTagCombinations TagCombinations,
  string DataTimestamp,
  RandomSequence? Timestamp,
  DateTime UpdatedUtcTime)
{
  public static TagCombinationList CreateNew(string pluginId, StoredTagCombinations tagCombinations)
  {
    // A new list has no owner and no Timestamp, starts with DataTimestamp "0" and takes the
    // current UTC time.
    return new TagCombinationList(null, pluginId, tagCombinations, "0", null, Clock.DateTimeUtcNow());
  }

  public TagCombinationListDocument CreateDocument(int? ownerId)
  {
    // The owner comes from the argument, not from OwnerId, and DataTimestamp is passed in as the
    // document's ETag.
    return new TagCombinationListDocument(ownerId, PluginId, StoredTagCombinationsDocument.ToDocument(TagCombinations), DataTimestamp, Timestamp?.Format(), UpdatedUtcTime);
  }
}
