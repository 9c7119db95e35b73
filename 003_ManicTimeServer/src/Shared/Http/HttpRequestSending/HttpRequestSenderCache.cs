using System.Collections.Concurrent;
using System.Net;

namespace Oblatix.ManicTime.Shared.Http.HttpRequestSending;

/// <summary>The clients of outgoing HTTP requests, one for each credentials (null: none), kept for the program's life.</summary>
public class HttpRequestSenderCache
{
    private static readonly object NoCredentials = new();

    private readonly ConcurrentDictionary<object, HttpClient> _senders = new();

    public HttpClient Get(ICredentials credentials)
    {
        return _senders.GetOrAdd(credentials ?? NoCredentials, _ => new HttpClient(new HttpClientHandler { Credentials = credentials }));
    }
}
