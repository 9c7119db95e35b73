namespace Oblatix.ManicTime.Server.Security;

/// <summary>A user whose authorization is read; a locked (archived) user keeps the operations of its roles.</summary>
public record AuthorizationUser(int UserId, bool IsLocked);
