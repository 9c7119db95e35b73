namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>A user pinned to the top of the user's calendar (setting pinnedItems, in pin order).</summary>
public record PinnedItem(int UserId);
