/*
 * Pairs a service name with the endpoints it reports for sync.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class MicroserviceSyncDto
{
    public string Name { get; set; } = null!;

    public List<EndpointSyncDto> Endpoints { get; set; } = null!;
}
