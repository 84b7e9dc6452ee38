/*
 * Tests of the example's request pipeline: the response envelope, error logging, the session and
 * system-token checks and per-endpoint transactions.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using Example.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Session;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using ZALTEREL.Internal.Common.Consts;
using ZALTEREL.Internal.Common.Exceptions;
using ZALTEREL.Internal.Common.Helpers.SessionHelpers;
using ZALTEREL.Internal.Common.Helpers.TokenHelpers;
using ZALTEREL.Internal.Common.Models;
using ZALTEREL.Internal.Common.Models.DTOs;
using ZALTEREL.Internal.Common.Tests.Support;

namespace ZALTEREL.Internal.Common.Tests.Pipeline;

/// <summary>
/// Drives the example host over HTTP through the fixture's Send helper. It checks the JSON envelope
/// put around results, unknown routes, validation failures and exceptions. It also checks the error
/// log posted to Peer, the session's JWT and system-token checks, and per-endpoint transactions.
/// One test builds SessionService directly over two hand-made contexts that share an in-memory
/// session, to show checked reads are not skipped and nothing carries over into the next request.
/// </summary>
[Collection(nameof(ExampleCollection))]
public class PipelineTests
{
    private readonly ExampleFactory _factory;

    public PipelineTests(ExampleFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Posts an id, name and price as user "user-1"; a null id asks for a new product.
    /// </summary>
    private Task<(HttpResponseMessage Response, JObject? Body)> Save(string name, decimal price, string? id = null, string path = "/api/products") =>
        _factory.Send(HttpMethod.Post, path, JsonContent.Create(new { id, name, price }), userId: "user-1");

    /// <summary>
    /// Signs with the configured key unless another is given, so a wrong-key token can be made for
    /// the refusal checks.
    /// </summary>
    private Task<string> Jwt(DateTime expiry, string? key = null) =>
        TokenHelper.CreateToken(key ?? _factory.Configuration["JwtKey"]!, _factory.Configuration["Issuer"]!, expiry, new List<Claim>
        {
            new(BaseConst.TokenClaim.Type.ToString(), "access"),
            new(BaseConst.TokenClaim.Username.ToString(), "alice"),
            new(BaseConst.TokenClaim.Role.ToString(), "admin editor")
        });

    /// <summary>
    /// The method is always GET, so only expiry, path and user vary between the tokens made here.
    /// </summary>
    private Task<string> SystemToken(DateTime expiry, string pathAndQuery, string? userId = null) =>
        TokenHelper.CreateSystemToken(_factory.Configuration["SystemEncryptKey"]!, _factory.Configuration["SystemEncryptIV"]!,
            new SystemValueDto { UserId = userId, ExpireDate = expiry, Method = "GET", PathAndQuery = pathAndQuery });

    [Fact]
    public async Task TheEnvelopeWrapsEachOutcome()
    {
        var name = Guid.NewGuid().ToString();
        var (saved, body) = await Save(name, 12.5m);
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        // Success is reported in the body's messageCode, with the saved product under data.
        Assert.Equal("COMMON_SUCCESS", body!["messageCode"]);
        Assert.Equal(name, body["data"]!["name"]);

        var (created, made) = await _factory.Send(HttpMethod.Get, "/test/created");
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        Assert.Equal(("COMMON_SUCCESS", "made"), ((string)made!["messageCode"]!, (string)made["data"]!["name"]!));

        // A product id that finds nothing still gets code 200 in the body, and COMMON_NO_CONTENT
        // marks the empty result.
        var (_, noContent) = await _factory.Send(HttpMethod.Get, "/api/products/unknown");
        Assert.Equal((200, "COMMON_NO_CONTENT"), ((int)noContent!["code"]!, (string)noContent["messageCode"]!));

        var (missing, notFound) = await _factory.Send(HttpMethod.Get, "/api/nothing");
        // A route that no endpoint handles is still answered with the envelope, and its code
        // matches the 404 status.
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Equal((404, "COMMON_NOT_FOUND"), ((int)notFound!["code"]!, (string)notFound["messageCode"]!));

        var (invalid, badRequest) = await _factory.Send(HttpMethod.Get, "/api/products?PageIndex=0");
        Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
        Assert.Equal("COMMON_NOT_FOUND", badRequest!["messageCode"]);
    }

    [Fact]
    public async Task AnAppExceptionKeepsItsCodeAndAnIgnoredEndpointIsLeftAlone()
    {
        // The random id matches no product, and the endpoint's own code and message code reach the
        // reply unchanged.
        var (response, body) = await Save("x", 1, id: Guid.NewGuid().ToString());
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal((404, "PRODUCT_NOT_FOUND"), ((int)body!["code"]!, (string)body["messageCode"]!));

        var name = Guid.NewGuid().ToString();
        await Save(name, 3);
        // The export reply is not wrapped in the envelope. Its body is an .xlsx workbook, read
        // here with NPOI, whose first column holds product names.
        var (export, _) = await _factory.Send(HttpMethod.Get, "/api/products/export");
        var sheet = new XSSFWorkbook(await export.Content.ReadAsStreamAsync()).GetSheetAt(0);
        // Every row is searched, since the sheet holds all products the shared database has
        // gathered.
        Assert.Contains(Enumerable.Range(0, sheet.LastRowNum + 1), i => sheet.GetRow(i).GetCell(0).StringCellValue == name);
    }

    [Fact]
    public async Task AnUnexpectedErrorIsLoggedAndAnsweredWithItsCodeOnly()
    {
        var id = Guid.NewGuid().ToString();
        var jwt = await Jwt(DateTime.Now.AddMinutes(5));
        // Deleting an id that does not exist throws InternalException, which the pipeline answers
        // with 500 and a generic message code.
        var (response, body) = await _factory.Send(HttpMethod.Delete, $"/api/products/{id}", bearer: jwt);

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("COMMON_INTERNAL_SERVER_ERROR", body!["messageCode"]);
        var code = (string)body["message"]!;
        // The message is only a seventeen-digit code, not the exception text; the text goes into
        // the log below.
        Assert.Matches("^[0-9]{17}$", code);

        // The posted log is found by that code. The call forwards the caller's bearer token and
        // adds a system token.
        var posted = _factory.Peer.Requests.Single(x => x.Path == "/api/app-logs" && x.Body.Contains(code));
        Assert.Equal("POST", posted.Method);
        Assert.Equal("Bearer " + jwt, posted.Authorization);
        Assert.NotNull(posted.SystemToken);
        var log = JObject.Parse(posted.Body);
        Assert.Equal($"/api/products/{id}", log["PathAndQuery"]);
        Assert.Equal("DELETE", log["Method"]);
        Assert.Equal(500, log["StatusCode"]);
        Assert.Equal("ZALTEREL.Internal.Common.Exceptions.InternalException", log["Type"]);
        Assert.Equal($"ObjectId not found: {id}", log["Message"]);
        // Headers are logged as a JSON object of value arrays, with Authorization and SystemToken
        // masked.
        var headers = JObject.Parse((string)log["HeaderString"]!);
        Assert.Equal("***", headers["Authorization"]![0]);
        Assert.Equal("***", headers["SystemToken"]![0]);
    }

    [Fact]
    public async Task TheSessionReadsGoodTokensAndRefusesBadOnes()
    {
        // The reply combines the JWT claims with the user id and the request's method and path.
        var (ok, body) = await _factory.Send(HttpMethod.Get, "/test/session", userId: "user-7", bearer: await Jwt(DateTime.Now.AddMinutes(5)));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal("user-7", body!["data"]!["userId"]);
        Assert.Equal("alice", body["data"]!["username"]);
        Assert.Equal(new[] { "admin", "editor" }, body["data"]!["roles"]!.Values<string>());
        Assert.Equal(("access", "GET", "/test/session"),
            ((string)body["data"]!["tokenType"]!, (string)body["data"]!["method"]!, (string)body["data"]!["pathAndQuery"]!));

        var expired = await SystemToken(DateTime.Now.AddMinutes(-1), "/test/session");
        var otherPath = await SystemToken(DateTime.Now.AddMinutes(5), "/api/products");
        // Each token here is missing, unreadable, expired or issued for another path, and each one
        // is refused with 403.
        foreach (var systemToken in new[] { "", "not-a-token", expired, otherPath })
        {
            var (refused, error) = await _factory.Send(HttpMethod.Get, "/test/session", systemToken: systemToken);
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Equal("COMMON_FORBIDDEN", error!["messageCode"]);
        }

        // An expired JWT and one signed with another key are both refused with 401.
        foreach (var jwt in new[] { await Jwt(DateTime.Now.AddSeconds(-1)), await Jwt(DateTime.Now.AddMinutes(5), "another-key-that-is-long-enough-for-hmac") })
        {
            var (unauthorized, error) = await _factory.Send(HttpMethod.Get, "/test/session", bearer: jwt);
            Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
            Assert.Equal("COMMON_UNAUTHORIZED", error!["messageCode"]);
        }
    }

    [Fact]
    public async Task AnUncheckedReadNeitherSkipsALaterCheckNorOutlivesItsRequest()
    {
        // Both contexts below share this session, built on an in-memory distributed cache.
        // Anything stored during the first request would therefore still be there for the second.
        var session = new DistributedSession(new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions())),
            "session", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1), () => true, NullLoggerFactory.Instance, true);
        HttpContext Request(params (string Name, string Value)[] headers)
        {
            var context = new DefaultHttpContext();
            context.Features.Set<ISessionFeature>(new SessionFeature { Session = session });
            context.Request.Method = "GET";
            context.Request.Path = "/test/session";
            foreach (var header in headers) context.Request.Headers[header.Name] = header.Value;
            return context;
        }
        var otherPath = await SystemToken(DateTime.Now.AddMinutes(5), "/api/products", "user-7");

        // Both tokens here are bad: the JWT has expired and the system token was issued for
        // another path.
        var first = new SessionService(new HttpContextAccessor { HttpContext = Request(("Authorization", "Bearer " + await Jwt(DateTime.Now.AddSeconds(-1))), ("SystemToken", otherPath)) }, _factory.Configuration);
        Assert.Equal("alice", await first.Username());
        // The checked read still fails after the unchecked read returned a username, so that
        // earlier read did not mark the token as passed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<AppException>(() => first.ReadToken(true))).StatusCode);
        Assert.Equal("user-7", await first.UserId());
        // The system token behaves the same way: its user id can be read unchecked, but the
        // checked read is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<AppException>(() => first.ReadSystemToken(true))).StatusCode);

        // A new request on the same session with no headers sees neither value, so nothing read
        // during the first request stayed in the session.
        var next = new SessionService(new HttpContextAccessor { HttpContext = Request() }, _factory.Configuration);
        Assert.Null(await next.Username());
        Assert.Null(await next.UserId());
    }

    [Fact]
    public async Task ATransactionEndpointCommitsOnSuccessAndRollsBackWhenItThrows()
    {
        var kept = Guid.NewGuid().ToString();
        var (_, saved) = await Save(kept, 5);
        // Reading the product back in a separate request shows the save was committed.
        var (_, read) = await _factory.Send(HttpMethod.Get, $"/api/products/{saved!["data"]!["id"]}");
        Assert.Equal(kept, read!["data"]!["name"]);

        var dropped = Guid.NewGuid().ToString();
        var (failed, _) = await Save(dropped, 6, path: "/test/fail");
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);

        using var scope = _factory.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<ExampleDbContext>();
        // No row with that name exists even with query filters off, which is how the test checks
        // that the failing endpoint's save was rolled back.
        Assert.False(await context.Products.IgnoreQueryFilters().AnyAsync(x => x.Name == dropped));
    }
}
