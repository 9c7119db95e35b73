namespace Oblatix.ManicTime.Shared.StartupServices;

public enum StartupServiceStartResult
{
    Success,
    Successful = Success,
    Started = Success,
    StartedSuccessfully = Success,
    Ok = Success,
    /// <summary>Started and done: nothing to stop.</summary>
    StartedPermanently,
    /// <summary>Not started (turned off by settings).</summary>
    NotRunning,
    /// <summary>Done; the application has to be started again.</summary>
    RestartRequiredSuccess,
    StartupError
}
