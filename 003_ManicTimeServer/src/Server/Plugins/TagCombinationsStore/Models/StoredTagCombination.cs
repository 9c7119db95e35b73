/*
 * A stored tag combination: its tag names plus optional notes and custom data.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.Models;

public record StoredTagCombination(IReadOnlyList<string> Tags, string? Notes, string? CustomData);
