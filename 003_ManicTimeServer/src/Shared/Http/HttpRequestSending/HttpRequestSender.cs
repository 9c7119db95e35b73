namespace Oblatix.ManicTime.Shared.Http.HttpRequestSending;

/// <summary>A client over a handler of <see cref="HttpRequestSenderCache"/>; disposing it leaves the handler.</summary>
public class HttpRequestSender : IHttpRequestSender
{
    private readonly HttpClient _client;

    public HttpRequestSender(HttpMessageHandler handler)
    {
        _client = new HttpClient(handler, disposeHandler: false);
    }

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default) =>
        _client.SendAsync(request, cancellationToken);

    public void Dispose() => _client.Dispose();
}
