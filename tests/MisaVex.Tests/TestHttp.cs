using System.Net;

namespace MisaVex.Tests;

/// <summary>
/// Serves fixed bodies by absolute URL; any other URL is 404.
/// </summary>
sealed class TestHttp(Dictionary<string, byte[]> bodies) : HttpMessageHandler
{
    public List<string> Requested { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Keys must match the normalized absolute form, so a bare host needs its trailing slash.
        var url = request.RequestUri!.AbsoluteUri;
        // Every request is logged in call order, including ones that get 404.
        Requested.Add(url);
        return Task.FromResult(bodies.TryGetValue(url, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
