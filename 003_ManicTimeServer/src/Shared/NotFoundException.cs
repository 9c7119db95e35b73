/*
 * Exception for something that was asked for but doesn't exist.
 */
namespace Oblatix.ManicTime.Shared;

/// <summary>Answered 404.</summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}
