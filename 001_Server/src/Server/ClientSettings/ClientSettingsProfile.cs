/*
 * Immutable value record pairing named settings content and an enabled flag with user IDs.
 */
namespace Oblatix.ManicTime.Server.ClientSettings;

public record ClientSettingsProfile(
    string Id,
    string Name,
    IReadOnlyList<int> UserIds,
    string Content,
    bool Enabled);
