/*
 * Adapts the batch allowed-operations lookup to one user by sending a one-element array and
 * unwrapping its only result.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions {
  public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default) {
    var dict = await userService.GetAllowedOperationsAsync(new[] {user}, currentUserId, cancellationToken).ConfigureAwait(false);
    // Single throws unless the returned dictionary holds exactly one entry.
    var result = dict.Single().Value;
    return result;
  }
}
