/*
 * Carries user ids, a From–To date range and an approved-only filter that is off by default.
 */
using System;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public record LeaveQuery(int[] UserIds, DateOnly From, DateOnly To, bool OnlyApproved = false);
