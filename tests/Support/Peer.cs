/*
 * A listener on loopback that stands for the services the library calls in the tests. It records
 * each request and answers through Reply, which by default wraps the request body (or, without a
 * body, the request's method and path) as the data of a 200 envelope.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using ZALTEREL.Internal.Common.Consts;

namespace ZALTEREL.Internal.Common.Tests.Support;

public record Received(string Method, string Path, string? Authorization, string? SystemToken, string Body);

public sealed class Peer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public Peer()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.Run(async context =>
        {
            var request = context.Request;
            var received = new Received(request.Method, request.Path + request.QueryString,
                request.Headers.Authorization.FirstOrDefault(),
                request.Headers[BaseConst.HeaderName.SystemToken.ToString()].FirstOrDefault(),
                await new StreamReader(request.Body).ReadToEndAsync());
            Requests.Enqueue(received);
            var (status, body) = Reply(received);
            context.Response.StatusCode = status;
            await context.Response.WriteAsync(body);
        });
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    public string Url { get; }

    public ConcurrentQueue<Received> Requests { get; } = new();

    public Func<Received, (int Status, string Body)> Reply { get; set; } = received =>
        (200, $"{{\"code\":200,\"data\":{(received.Body == "" ? $"{{\"method\":\"{received.Method}\",\"route\":\"{received.Path}\"}}" : received.Body)}}}");

    public async Task<Received> WaitFor(string path, int seconds = 10)
    {
        for (var waited = 0; waited < seconds * 10; waited++)
        {
            var found = Requests.FirstOrDefault(x => x.Path == path);
            if (found != null) return found;
            await Task.Delay(100);
        }
        throw new TimeoutException($"No request to {path}");
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
