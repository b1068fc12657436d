/*
 * Test HTTP handler that reads each request's body before calling the answer function, so the
 * function and later assertions can both use it. Pairs are recorded in Sent in the order requests
 * were made.
 */
using System.Net;
using System.Text;

namespace AiHotkey.Core.Tests;

/// <summary>Answers each request with what the test says, and keeps what was sent.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = [];

    /// <summary>
    /// Wraps a JSON string as a UTF-8 application/json reply, with status 200 unless another is
    /// given.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request with no content is recorded with an empty body.
        string body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Sent.Add((request, body));
        return answer(request, body);
    }
}
