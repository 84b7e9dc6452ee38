/*
 * One endpoint scope, given as an HTTP method and a route.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class EndpointScopeDto
{
    public string Method { get; set; } = null!;

    public string Route { get; set; } = null!;
}
