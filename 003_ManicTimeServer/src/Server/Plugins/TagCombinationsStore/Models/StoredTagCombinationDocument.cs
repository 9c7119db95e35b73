/*
 * Maps a StoredTagCombination to and from a record of its tags, notes and custom data, passing
 * each value through unchanged.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

public record StoredTagCombinationDocument(
    IReadOnlyList<string> Tags,
    string? Notes,
    string? CustomData)
{
    public static StoredTagCombinationDocument ToDocument(StoredTagCombination storedTagCombination) => new(
        storedTagCombination.Tags,
        storedTagCombination.Notes,
        storedTagCombination.CustomData);

    public StoredTagCombination FromDocument() => new(
        Tags,
        Notes,
        CustomData);
}
