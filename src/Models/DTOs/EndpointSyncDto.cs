/*
 * Names one endpoint by its method, route and controller, so it can be reported for sync.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class EndpointSyncDto
{
    public string Name { get; set; } = null!;
    public string Method { get; set; } = null!;
    public string Route { get; set; } = null!;
    public string Controller { get; set; } = null!;
}
