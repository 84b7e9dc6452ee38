/*
 * Sends HTTP requests to other services on behalf of the current session. A call names either an
 * HTTP method and URL directly or an endpoint key. The cache endpoint service resolves a key to a
 * method and route, which are then passed to the method/URL overloads. Those build the request,
 * attach the session token as a bearer header, put the session user id into a SystemValueDto, and
 * pass the encryption key, IV and token lifetime from configuration to the shared SendAsync
 * extension. Generic overloads return the response as T; the others return nothing.
 */
using ZALTEREL.Internal.Common.Exceptions;
using ZALTEREL.Internal.Common.Helpers.MicroserviceHelpers;
using ZALTEREL.Internal.Common.Helpers.ProxyAdvancedExtensionHelpers;
using ZALTEREL.Internal.Common.Helpers.SessionHelpers;
using ZALTEREL.Internal.Common.Models;
using ZALTEREL.Internal.Common.Services.Interfaces;
using Microsoft.Extensions.Configuration;

namespace ZALTEREL.Internal.Common.Services.Services;

public class MicroserviceService : IMicroserviceService
{
    private readonly IConfiguration _configuration;
    private readonly ISessionService _sessionService;
    private readonly ICacheEndpointService _cacheEndpointService;

    public MicroserviceService(IConfiguration configuration, ISessionService sessionService, ICacheEndpointService cacheEndpointService)
    {
        _configuration = configuration;
        _sessionService = sessionService;
        _cacheEndpointService = cacheEndpointService;
   }

    // USING ROUTE //
    public async Task SendAsync(HttpMethod method, string url) => await SendAsync(method, url, default!, default!);
    /// <summary>
    /// This overload and the non-generic one above it forward null data and content type, so they
    /// send no body.
    /// </summary>
    public async Task<T> SendAsync<T>(HttpMethod method, string url) => await SendAsync<T>(method, url, default!, default!);
    
    // USING KEY //
    public async Task<T> SendAsync<T>(string endpointKey, 
                                      object? data, 
                                      string? contentType = default!)
    {
        // An unknown key throws InternalException, with the key in its message, before any request
        // is built.
        var cacheAccessEndpoint = await _cacheEndpointService.GetEndpointByKey(endpointKey);
        if (cacheAccessEndpoint is null)
            throw new InternalException($"Cache endpoint not found: {endpointKey}");
        
        // The cached Method is a string such as "POST"; new HttpMethod throws for a null or empty
        // value.
        var method = new HttpMethod(cacheAccessEndpoint.Method);
        return await SendAsync<T>(method, cacheAccessEndpoint.Route, data, contentType);
    }

    public async Task<T> SendAsync<T>(HttpMethod method, 
                                      string url, 
                                      object? data, 
                                      string? contentType = default!)
    {
        // The token and user id are read from the session on every call, so each request carries
        // the caller's current identity.
        var token = await _sessionService.Token();
        var requestMessage = await method.CreateHttpRequestMessage(url, data, contentType!);
        requestMessage = await requestMessage.AddBearer(token!);
        
        var systemValueDto = new SystemValueDto
        {
            UserId = await _sessionService.UserId()
        };
        // SystemTokenLifeTime is parsed only after the request is built, so a missing or
        // non-numeric value throws at this point.
        return await requestMessage.SendAsync<T>(systemValueDto, 
                                                       _configuration["SystemEncryptKey"]!, 
                                                       _configuration["SystemEncryptIV"]!, 
                                                       int.Parse(_configuration["SystemTokenLifeTime"]!), 
                                                       cookieContainer: default!);
    }
    
    /// <summary>
    /// Same resolution as the generic key overload, but the response is not read into a result.
    /// </summary>
    public async Task SendAsync(string endpointKey, 
                                      object? data, 
                                      string? contentType = default!)
    {
        var cacheAccessEndpoint = await _cacheEndpointService.GetEndpointByKey(endpointKey);
        if (cacheAccessEndpoint is null)
            throw new InternalException($"Cache endpoint not found: {endpointKey}");
        
        var method = new HttpMethod(cacheAccessEndpoint.Method);
        await SendAsync(method, cacheAccessEndpoint.Route, data, contentType);
    }

    public async Task SendAsync(HttpMethod method, 
                                      string url, 
                                      object? data, 
                                      string? contentType = default!)
    {
        var token = await _sessionService.Token();
        var requestMessage = await method.CreateHttpRequestMessage(url, data, contentType!);
        requestMessage = await requestMessage.AddBearer(token!);
        
        var systemValueDto = new SystemValueDto
        {
            UserId = await _sessionService.UserId()
        };
        // Same configuration values and session user id as the generic path; no cookie container
        // is supplied.
        await requestMessage.SendAsync( systemValueDto, 
                                        _configuration["SystemEncryptKey"]!, 
                                        _configuration["SystemEncryptIV"]!, 
                                        int.Parse(_configuration["SystemTokenLifeTime"]!), 
                                        cookieContainer: default!);
    }
}
