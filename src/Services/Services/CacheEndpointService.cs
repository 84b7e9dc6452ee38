/*
 * Holds the endpoint list in IMemoryCache as a single JSON string under the key "Endpoints". The
 * setter serializes the list and the getter deserializes it on every read, so each caller gets its
 * own copy. Changing a returned list does not change the cache. The async members only wrap these
 * synchronous reads and writes.
 */
using ZALTEREL.Internal.Common.Helpers.ValidateHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;
using ZALTEREL.Internal.Common.Services.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace ZALTEREL.Internal.Common.Services.Services;

public class CacheEndpointService : ICacheEndpointService
{
    private readonly IMemoryCache _cache;

    public CacheEndpointService(IMemoryCache cache, IConfiguration configuration)
    {
        _cache = cache;
    }

    public List<EndpointCacheDto> Endpoints
    {
        get
        {
            List<EndpointCacheDto>? response = null;
            var endpoints = string.Empty;
            // If the key is absent or the stored text fails the JSON check, the getter returns
            // null despite its non-nullable type.
            _cache.TryGetValue(nameof(Endpoints), out endpoints);
            if (ValidateHelper.IsValidJson(endpoints))
                response = JsonConvert.DeserializeObject<List<EndpointCacheDto>>(endpoints!);
            return response!;
        }
        set => _cache.Set(nameof(Endpoints), JsonConvert.SerializeObject(value));
    }

    public async Task<bool> IsNullOrEmpty() => await Task.FromResult(ValidateHelper.IsNullOrEmpty(Endpoints!));
    
    /// <summary>
    /// Returns the first entry whose Key matches exactly (ordinal, case-sensitive), or null when
    /// there is no match or no list.
    /// </summary>
    public async Task<EndpointCacheDto?> GetEndpointByKey(string key) => await Task.FromResult(Endpoints?.Find(x => x.Key == key));
    
    public async Task UpdateEndpoints(List<EndpointCacheDto> payload)
    {
        Endpoints = payload;
        await Task.CompletedTask;
    }

    public async Task<List<EndpointCacheDto>> GetEndpoints() => await Task.FromResult(Endpoints);
}
