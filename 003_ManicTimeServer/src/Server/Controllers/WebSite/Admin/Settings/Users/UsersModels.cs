/*
 * Holds admin user data as an immutable record built by a static factory, plus two mutable
 * id-and-title classes for groups and roles.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Users;

public record UsersHandler_UserModel(
    int UserId, string? Username, string? DisplayName, string? ActivationLink,
    List<string> Roles, List<string> Teams, int? ActiveStatus, string? UserType, bool HasMailError, 
    bool IsCurrentUser, string[]? AllowedOperations)
{
    /// <summary>
    /// HasMailError is true for any non-null mailError, even an empty one. IsCurrentUser is true
    /// only when userId equals currentUserId. Each allowed operation becomes its enum name. Roles
    /// and Teams start as new empty lists.
    /// </summary>
    public static UsersHandler_UserModel Create(int userId, string? username, string? displayName, 
        string? activationLink, int? activeStatus, string? userType, string? mailError, int currentUserId, 
        IReadOnlySet<ServerUserOperation> allowedOperations) =>
        new (userId, username, displayName, activationLink, new List<string>(), new List<string>(), activeStatus, 
            userType, mailError != null, userId == currentUserId, allowedOperations.Select(a => a.ToString()).ToArray());
}

public class UsersHandler_GroupModel
{
    public int GroupId { get; set; }
    public string? Title { get; set; }
}

public class UsersHandler_RoleModel
{
    public int RoleId { get; set; }
    public string? Title { get; set; }
}
