/*
 * Immutable record bundling the leave types with two flags, approval required and content editor
 * present, for the admin leave view.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Leave.LeaveModels;

public record LeaveViewModelAdmin(LeaveTypeModel[] Types, bool IsApprovalRequired, bool ContentEditorExists);
