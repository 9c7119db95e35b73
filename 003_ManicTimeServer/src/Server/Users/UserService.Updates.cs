/*
 * Keeps stored users in step with Windows account data and handles state changes on ManicTime
 * accounts. The name refresh looks up a user's security id through the Windows finder only when
 * the global settings select Windows authentication, fetches details with a 30-second limit, and
 * saves only when the name or username differs. Unlocking checks the supplied lock secret against
 * the stored protected one before it stores a new password hash and a protected token and cookie
 * secret. Recording a mail error needs an existing ManicTime user that still has a lock secret.
 */
using System.Collections.Concurrent;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users {
  public partial class UserService : IUserService {
    /// <summary>
    /// Users are refreshed one after another, and each is awaited before the next starts.
    /// </summary>
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken = default) {
      using var task = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
      foreach (var user in users) {
        await UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
      }
    }

    public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken = default) {
      using var task = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
      var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
      var windowsUserCandidate = authenticationType == "Windows" ? _windowsUserFinder.FindBySecurityId(user.UserKey) : null;
      if (windowsUserCandidate is not null) {
        var userDetails = await windowsUserCandidate.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
        var name = userDetails?.Name;
        // If the details give no name, the stored display name is kept, so then only a username
        // change leads to a save.
        if ((name is null || user.DisplayName == name) && user.Username == windowsUserCandidate.Username) {
          return;
        }
        await _userDatabase.SaveAsync(user.Update(windowsUserCandidate.Username, name ?? user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
      }
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default) {
      using var task = Profiler.Task("UserService.UnlockUserAsync");
      var manicUser = (ManicTimeUser)user;
      // All four values must be non-empty, or the call throws before any database access.
      if (string.IsNullOrEmpty(manicUser.LockSecret) || string.IsNullOrEmpty(manicUser.Password) || string.IsNullOrEmpty(manicUser.Token) || string.IsNullOrEmpty(manicUser.CookieSecret)) {
        throw new ArgumentException("UnlockUser arguments are missing.");
      }
      // The lookup runs with CancellationToken.None, so only the save uses the caller's token.
      var currentServerUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicUser.UserType, manicUser.UserKey), CancellationToken.None).ConfigureAwait(false)).SingleOrDefault();
      // A user with no stored lock secret or a different one falls through to null instead of
      // throwing.
      if (currentServerUser is {LockSecret: { } unlockSecret} && unlockSecret.Unprotect() == manicUser.LockSecret) {
        var newPasswordHash = _passwordHasher.HashPassword(manicUser.Password);
        var token = manicUser.Token.Protect();
        var cookieSecret = manicUser.CookieSecret.Protect();
        var unlockedUser = currentServerUser.Unlock(newPasswordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(unlockedUser, cancellationToken).ConfigureAwait(false);
      }
      return null;
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken = default) {
      using var task = Profiler.Task("UserService.SetMailErrorAsync");
      var userCandidate = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] {userId}), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
      if (userCandidate == null) throw new ArgumentException($"User with id {userId} could not be found.");
      if (userCandidate.UserType != "ManicTime") throw new InvalidOperationException("Invalid user type");
      // An empty lock secret is treated as a status that cannot take a mail error.
      if (string.IsNullOrEmpty(userCandidate.LockSecret)) throw new InvalidOperationException("Invalid user active status.");
      userCandidate = userCandidate.SetMailError(mailError);
      await _userDatabase.SaveAsync(userCandidate, cancellationToken).ConfigureAwait(false);
    }

  }
}
