using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>What decides a user's allowed operations.</summary>
public record AllowedOperationsUser(int UserId, string UserType, ServerUserStatus Status, bool Deleted);
