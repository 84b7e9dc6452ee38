/*
 * Base class for stored entities: key, short entity number, audit fields, a version counter and a
 * soft-delete flag.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace ZALTEREL.Internal.Common.Models.Entities;

public class BaseEntity
{
    public BaseEntity()
    {
        // The constructor sets the real starting values. The DefaultValue attributes below are
        // metadata only.
        VersionNumber = 1;
        IsDeleted = false;
    }

    [Key] public string Id { get; set; } = null!;
    public string EntityNumber { get; set; } = null!;
    public string CreatedBy { get; set; } = null!;
    public DateTime CreatedDateTime { get; set; }
    public string ModifiedBy { get; set; } = null!;
    public DateTime ModifiedDateTime { get; set; }
    [DefaultValue(1)] public int VersionNumber { get; set; }
    [DefaultValue(false)] public bool IsDeleted { get; set; }
}
