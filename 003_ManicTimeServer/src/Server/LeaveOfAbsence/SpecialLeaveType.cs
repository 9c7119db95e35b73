namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>A leave type the server treats apart: annual leave counts against the yearly allowance.</summary>
public enum SpecialLeaveType
{
    AnnualLeave
}
