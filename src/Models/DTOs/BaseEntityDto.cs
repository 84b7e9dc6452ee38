/*
 * Mirrors the key, number, audit and version fields of BaseEntity for internal transfer, leaving
 * out IsDeleted.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

internal class BaseEntityDto
{
    public string Id { get; set; } = null!;

    /// <summary>
    /// Unlike the entity, this number may be null here.
    /// </summary>
    public string? EntityNumber { get; set; } = null!;

    public string CreatedBy { get; set; } = null!;

    public DateTime CreatedDateTime { get; set; }

    public string ModifiedBy { get; set; } = null!;

    public DateTime ModifiedDateTime { get; set; }

    public int VersionNumber { get; set; }
}
