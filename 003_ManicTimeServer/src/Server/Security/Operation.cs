namespace Oblatix.ManicTime.Server.Security;

/// <summary>What a request may do; server roles grant them.</summary>
public enum Operation
{
    /// <summary>Read-only session (demo visitors): changes are ignored.</summary>
    ModifyNotAllowed,
    ViewTimelines,
    EditContent,
    EditTimelines,
    EditSettings,
    EditWorktimeSettings,
    EditServerFolders,
    EditScreenshotsSettings,
    EditTeams,
    EditLeave,
    EditLeaveApprovalSettings,
    CreateSetup
}
