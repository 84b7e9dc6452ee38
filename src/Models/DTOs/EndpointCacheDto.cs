/*
 * A cache entry that ties a key to an endpoint's method and route.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class EndpointCacheDto
{
    public string Key { get; set; } = null!;

    public string Method { get; set; } = null!;

    public string Route { get; set; } = null!;
}
