using System.Collections.Concurrent;
using System.Net;

namespace Oblatix.ManicTime.Shared.Http.HttpRequestSending;

/// <summary>Senders of outgoing requests, sharing one connection handler per set of credentials (none: null).</summary>
public class HttpRequestSenderCache
{
    private readonly ConcurrentDictionary<object, HttpMessageHandler> _handlers = new();

    public IHttpRequestSender Get(ICredentials credentials) =>
        new HttpRequestSender(_handlers.GetOrAdd(credentials ?? (object)this, _ => new SocketsHttpHandler { Credentials = credentials }));
}
