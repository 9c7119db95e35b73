namespace Oblatix.ManicTime.Shared;

/// <summary>A request that can't be done as asked; answered 400 with the message and error code.</summary>
public class OperationValidationException : Exception
{
    public OperationValidationException(string message, string errorCode = null) : base(message)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
