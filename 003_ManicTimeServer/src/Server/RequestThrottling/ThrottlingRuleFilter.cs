namespace Oblatix.ManicTime.Server.RequestThrottling;

/// <summary>Matches requests by method and path (* stands for one segment).</summary>
public class ThrottlingRuleFilter
{
    public ThrottlingRuleFilter(string httpRequestType, string httpMethod, string path)
    {
        HttpRequestType = httpRequestType;
        HttpMethod = httpMethod;
        Path = path;
    }

    public string HttpRequestType { get; }

    public string HttpMethod { get; }

    public string Path { get; }
}
