namespace Oblatix.ManicTime.Server.RequestThrottling;

/// <summary>The web.throttling setting: token limits shared by all requests and the rules that take tokens.</summary>
public class Throttling
{
    public Throttling(bool enabled, int openEndedTokensLimit, int timedTokensLimit, ThrottlingRule[] rules, bool? enableGlobalOutputCaching)
    {
        Enabled = enabled;
        OpenEndedTokensLimit = openEndedTokensLimit;
        TimedTokensLimit = timedTokensLimit;
        Rules = rules;
        EnableGlobalOutputCaching = enableGlobalOutputCaching;
    }

    public bool Enabled { get; }

    public int OpenEndedTokensLimit { get; }

    public int TimedTokensLimit { get; }

    public ThrottlingRule[] Rules { get; }

    public bool? EnableGlobalOutputCaching { get; }
}
