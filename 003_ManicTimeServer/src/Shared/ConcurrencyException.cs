using System.Data;

namespace Oblatix.ManicTime.Shared;

/// <summary>A write of a stale copy: someone changed the data since it was read.</summary>
public class ConcurrencyException : DataException
{
    public ConcurrencyException(string message) : base(message)
    {
    }
}
