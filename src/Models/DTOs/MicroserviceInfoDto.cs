/*
 * A service's name and its domain.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class MicroserviceInfoDto
{
    public string Name { get; set; } = null!;
    public string Domain { get; set; }
}
