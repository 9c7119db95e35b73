namespace Oblatix.ManicTime.Server.RequestThrottling;

/// <summary>Tokens a matching request takes, and how long it may wait for them (ms); no filters match every request.</summary>
public class ThrottlingRule
{
    public ThrottlingRule(bool enabled, ThrottlingRuleFilter[] filters, int? openEndedTokensPerRequest, int? timedTokensPerRequest, int? processableQueueSize, int maximumWaitTime)
    {
        Enabled = enabled;
        Filters = filters;
        OpenEndedTokensPerRequest = openEndedTokensPerRequest;
        TimedTokensPerRequest = timedTokensPerRequest;
        ProcessableQueueSize = processableQueueSize;
        MaximumWaitTime = maximumWaitTime;
    }

    public bool Enabled { get; }

    public ThrottlingRuleFilter[] Filters { get; }

    public int? OpenEndedTokensPerRequest { get; }

    public int? TimedTokensPerRequest { get; }

    public int? ProcessableQueueSize { get; }

    public int MaximumWaitTime { get; }
}
