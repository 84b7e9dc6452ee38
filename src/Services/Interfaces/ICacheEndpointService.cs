/*
 * Keeps the endpoints of other services, by key, in the memory cache.
 */
using ZALTEREL.Internal.Common.Models.DTOs;

namespace ZALTEREL.Internal.Common.Services.Interfaces;

public interface ICacheEndpointService
{
    List<EndpointCacheDto> Endpoints { get; set; }
    Task<bool> IsNullOrEmpty();
    Task<EndpointCacheDto?> GetEndpointByKey(string key);
    Task UpdateEndpoints(List<EndpointCacheDto> payload);
    Task<List<EndpointCacheDto>> GetEndpoints();
}
