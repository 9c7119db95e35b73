/*
 * Decides whether to list a user: archived users appear only when pinned or on leave.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

public static class LeaveUserHelper
{
public static bool ShouldDisplayUser(bool isArchived, bool isPinned, bool hasLeave) => !isArchived || isPinned || hasLeave;
}
