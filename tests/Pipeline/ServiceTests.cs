/*
 * Tests of service-to-service calls, the endpoint cache and the start-up sync, against a Peer on
 * loopback.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using ZALTEREL.Internal.Common.Helpers.TokenHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;
using ZALTEREL.Internal.Common.Services.Interfaces;
using ZALTEREL.Internal.Common.Services.Services;
using ZALTEREL.Internal.Common.Tests.Support;

namespace ZALTEREL.Internal.Common.Tests.Pipeline;

/// <summary>
/// Checks the example's outgoing calls through a test endpoint. The endpoint forwards a method and
/// route to a target chosen by endpoint-cache key or by URL. The Peer fixture on loopback records
/// each request and answers through a replaceable Reply function. Further tests check the endpoint
/// cache's contents and updates, and the start-up report to the identity service, including its
/// retry after a failure.
/// </summary>
[Collection(nameof(ExampleCollection))]
public class ServiceTests
{
    private readonly ExampleFactory _factory;

    public ServiceTests(ExampleFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// The body's PUT and "/r" travel as data. The query picks the target, and the optional user
    /// and bearer go on the incoming request.
    /// </summary>
    private Task<(HttpResponseMessage Response, JObject? Body)> Call(string query, string? userId = null, string? bearer = null) =>
        _factory.Send(HttpMethod.Post, "/test/call?" + query, JsonContent.Create(new { method = "PUT", route = "/r" }), userId, bearer);

    [Fact]
    public async Task ACallByKeyOrRouteCarriesTheUserAndGivesTheData()
    {
        var peer = _factory.Peer;
        var jwt = await TokenHelper.CreateToken(_factory.Configuration["JwtKey"]!, _factory.Configuration["Issuer"]!, DateTime.Now.AddMinutes(5), new());

        var (_, byKey) = await Call("key=Peer", "user-9", jwt);
        Assert.Equal(("PUT", "/r"), ((string)byKey!["data"]!["method"]!, (string)byKey["data"]!["route"]!));
        var sent = peer.Requests.Last(x => x.Path == "/peer");
        // The outgoing call is a POST and forwards the caller's bearer token unchanged.
        Assert.Equal(("POST", "Bearer " + jwt), (sent.Method, sent.Authorization));
        var systemValue = await TokenHelper.ReadSystemToken(_factory.Configuration["SystemEncryptKey"]!, _factory.Configuration["SystemEncryptIV"]!, sent.SystemToken!);
        // The system token describes the outgoing request, not the incoming one, and carries the
        // caller's user id.
        Assert.Equal(("user-9", "POST", "/peer"), (systemValue.UserId, systemValue.Method, systemValue.PathAndQuery));
        // Its expiry is about five minutes ahead; the one-minute margins allow for the time the
        // call took.
        Assert.InRange(systemValue.ExpireDate!.Value, DateTime.Now.AddMinutes(4), DateTime.Now.AddMinutes(6));

        var (_, byRoute) = await Call("url=" + Uri.EscapeDataString(peer.Url + "/by-route?x=1"));
        Assert.Equal(("GET", "/by-route?x=1"), ((string)byRoute!["data"]!["method"]!, (string)byRoute["data"]!["route"]!));
        // With no bearer on the incoming request, none goes out.
        Assert.Null(peer.Requests.Last().Authorization);
    }

    [Fact]
    public async Task AnErrorReplyOrAnUnknownKeyFails()
    {
        var reply = _factory.Peer.Reply;
        // Paths other than /conflict fall through to the previous reply, so other requests still
        // get their usual answers.
        _factory.Peer.Reply = received => received.Path == "/conflict"
            ? (409, "{\"code\":409,\"messageCode\":\"PEER_CONFLICT\",\"data\":{\"route\":\"/conflict\"}}")
            : reply(received);

        var (conflict, body) = await Call("url=" + Uri.EscapeDataString(_factory.Peer.Url + "/conflict"));
        // The peer's status and its whole envelope, data included, come back to the caller
        // unchanged.
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        Assert.Equal((409, "PEER_CONFLICT", "/conflict"), ((int)body!["code"]!, (string)body["messageCode"]!, (string)body["data"]!["route"]!));

        var (unknown, _) = await Call("key=Unknown");
        // A key missing from the cache fails the call with 500, and the reason is logged.
        Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
        Assert.Contains(_factory.Peer.Requests, x => x.Path == "/api/app-logs" && x.Body.Contains("Cache endpoint not found: Unknown"));
    }

    [Fact]
    public async Task TheEndpointCacheGivesBackWhatWasStored()
    {
        var cache = _factory.Services.GetRequiredService<ICacheEndpointService>();
        // The shared cache holds exactly these two keys, in this order.
        Assert.Equal(new[] { "CreateAppLog", "Peer" }, (await cache.GetEndpoints()).Select(x => x.Key));
        Assert.Equal(_factory.Peer.Url + "/peer", (await cache.GetEndpointByKey("Peer"))!.Route);
        Assert.Null(await cache.GetEndpointByKey("Unknown"));
        Assert.False(await cache.IsNullOrEmpty());

        var empty = new CacheEndpointService(new MemoryCache(new MemoryCacheOptions()), _factory.Configuration);
        Assert.True(await empty.IsNullOrEmpty());
        await empty.UpdateEndpoints(new() { new() { Key = "k", Method = "GET", Route = "http://127.0.0.1/k" } });
        Assert.Equal("http://127.0.0.1/k", (await empty.GetEndpointByKey("k"))!.Route);
        // Updating with an empty list leaves the cache empty again instead of keeping the earlier
        // entry.
        await empty.UpdateEndpoints(new());
        Assert.True(await empty.IsNullOrEmpty());
    }

    [Fact]
    public async Task TheServiceReportsItselfToTheIdentityServiceOnceStarted()
    {
        var sync = await _factory.Peer.WaitFor(_factory.Configuration["IdentityPathEndpointSyncAuto"]!);

        Assert.Equal("POST", sync.Method);
        var info = JObject.Parse(sync.Body);
        Assert.Equal(("Example", "http://127.0.0.1:5080"), ((string)info["Name"]!, (string)info["Domain"]!));
        Assert.NotNull(sync.SystemToken);
    }

    [Fact]
    public async Task TheSyncIsRetriedAMinuteAfterItFails()
    {
        // A new host is used, so its start-up sync is not the one the shared fixture already made.
        await using var factory = new ExampleFactory();
        // Only the first request on a path gets 500; later requests on it get 200.
        factory.Peer.Reply = received => factory.Peer.Requests.Count(x => x.Path == received.Path) == 1 ? (500, "") : (200, "");
        var path = factory.Configuration["IdentityPathEndpointSyncAuto"];

        await factory.Peer.WaitFor(path!);
        // At 50 seconds the sync has not been retried, and by 70 seconds it has been sent once
        // more, which places the retry about a minute after the failure.
        await Task.Delay(TimeSpan.FromSeconds(50));
        Assert.Single(factory.Peer.Requests, x => x.Path == path);
        await Task.Delay(TimeSpan.FromSeconds(20));
        Assert.Equal(2, factory.Peer.Requests.Count(x => x.Path == path));
    }
}
