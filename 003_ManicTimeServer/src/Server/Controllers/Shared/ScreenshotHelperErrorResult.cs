namespace Oblatix.ManicTime.Server.Controllers.Shared;

/// <summary>Why a screenshot request failed (a status code and a message), or nothing when it did not.</summary>
public class ScreenshotHelperErrorResult
{
    public ScreenshotHelperErrorResult()
    {
    }

    public ScreenshotHelperErrorResult(int statusCode, string errorMessage = null)
    {
        StatusCode = statusCode;
        ErrorMessage = errorMessage;
    }

    public int? StatusCode { get; }

    public string ErrorMessage { get; }
}
