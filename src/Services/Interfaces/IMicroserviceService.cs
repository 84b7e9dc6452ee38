/*
 * Calls another in-house service, by route or by a cached endpoint key, as the current user.
 */
namespace ZALTEREL.Internal.Common.Services.Interfaces;

public interface IMicroserviceService
{
    Task SendAsync(HttpMethod method, string url);
    Task<T> SendAsync<T>(HttpMethod method, string url);
    Task<T> SendAsync<T>(string endpointKey, object? data, string? contentType = default!);
    Task<T> SendAsync<T>(HttpMethod method, string url, object? data, string? contentType = default!);
    Task SendAsync(string endpointKey, object? data, string? contentType = default!);
    Task SendAsync(HttpMethod method, string url, object? data, string? contentType = default!);
}
