/*
 * Record naming a tag combinations document's id, plugin, owner and data timestamp.
 */
namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

public record TagCombinationsDocumentMetadata(
  int Id,
  string PluginId,
  int? OwnerId,
  string? DataTimestamp
);
