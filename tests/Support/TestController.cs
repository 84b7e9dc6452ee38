/*
 * Test-only endpoints added to the example: what the session read from the tokens, a 201 with a
 * body, a Transaction endpoint that commits a product and then throws, and calls to other services
 * through IMicroserviceService.
 */
using Example.Dtos;
using Example.Entities;
using Microsoft.AspNetCore.Mvc;
using ZALTEREL.Internal.Common.Attributes;
using ZALTEREL.Internal.Common.Helpers.SessionHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;
using ZALTEREL.Internal.Common.Reponsitories;
using ZALTEREL.Internal.Common.Services.Interfaces;

namespace ZALTEREL.Internal.Common.Tests.Support;

/// <summary>
/// Serves routes under test, reachable because the factory adds this assembly as an application
/// part; each action takes its service from the request's container, so results reflect that
/// request's session, repository and microservice client.
/// </summary>
[ApiController]
[Route("test")]
public class TestController : ControllerBase
{
    [HttpGet("session")]
    public async Task<object> Session([FromServices] ISessionService session) => new
    {
        UserId = await session.UserId(), Username = await session.Username(), Roles = await session.Roles(),
        TokenType = await session.TokenType(), Method = await session.Method(), PathAndQuery = await session.PathAndQuery()
    };

    [HttpGet("created")]
    public IActionResult Made() => StatusCode(201, new { Name = "made" });

    /// <summary>
    /// The commit runs before the throw, so a test can check whether a product already committed
    /// survives the Transaction attribute's handling of the exception.
    /// </summary>
    [HttpPost("fail")]
    [Transaction]
    public async Task Fail([FromServices] IRepository<Product> repository, ProductSaveDto payload)
    {
        await repository.Save(new Product { Name = payload.Name, Price = payload.Price });
        await repository.Commit();
        throw new InvalidOperationException("after the commit");
    }

    /// <summary>
    /// With key set, the named configured endpoint (Peer posts to the Peer's /peer, which echoes
    /// the body as data) gets the payload as JSON; otherwise url is fetched with GET and the
    /// payload is unused.
    /// </summary>
    [HttpPost("call")]
    public async Task<EndpointScopeDto> Call([FromServices] IMicroserviceService microservice,
        [FromQuery] string? key, [FromQuery] string? url, EndpointScopeDto payload) =>
        key != null
            ? await microservice.SendAsync<EndpointScopeDto>(key, payload, "application/json")
            : await microservice.SendAsync<EndpointScopeDto>(HttpMethod.Get, url!);
}
