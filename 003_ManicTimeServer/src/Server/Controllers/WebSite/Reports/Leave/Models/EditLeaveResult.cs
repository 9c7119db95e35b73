namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public enum EditLeaveResult
{
    Success,
    /// <summary>The leave overlaps another leave of the user.</summary>
    InvalidOperation,
    /// <summary>The leave was changed since the client read it.</summary>
    ConcurrencyError
}
