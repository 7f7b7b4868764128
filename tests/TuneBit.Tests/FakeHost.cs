/*
 * Runs an HttpListener on one prefix with a background loop that records each request as its path,
 * query and body, then replies with whatever Answer returns for that text. Tests can swap Answer
 * at any time. They read Requests as a copy taken under the same lock the loop writes under.
 */
using System.Net;
using System.Text;

namespace TuneBit.Tests;

/// <summary>One HTTP address that answers what the test gives it and records each request as
/// "path body".</summary>
sealed class FakeHost : IDisposable
{
    readonly HttpListener _http = new();
    readonly List<string> _requests = new();

    public Func<string, (int Status, string Body)> Answer = _ => (200, "");

    public FakeHost(string prefix)
    {
        _http.Prefixes.Add(prefix);
        _http.Start();
        Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                var ctx = await _http.GetContextAsync();
                var request = ctx.Request.Url!.PathAndQuery + " " + await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                lock (_requests) _requests.Add(request);
                var (status, body) = Answer(request);
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                ctx.Response.Close();
            }
        });
    }

    public List<string> Requests { get { lock (_requests) return _requests.ToList(); } }

    public void Dispose() => _http.Close();
}
