/*
 * Groups leave types with approval and content-editor flags into one record.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.LeaveModels;

using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

/// <summary>
/// Record equality compares the Types array by reference, not by its contents.
/// </summary>
public record LeaveViewModelAdmin(LeaveTypeModel[] Types, bool IsApprovalRequired, bool ContentEditorExists);
