/*
 * Record pairing one leave type with usernames and an optional leave id.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeaveTypeWithUsernames(LeaveTypeModel Type, string[] Usernames, int? LeaveId = null);
