/*
 * A product with a name and a price.
 */
using ZALTEREL.Internal.Common.Models.Entities;

namespace Example.Entities;

public class Product : BaseEntity
{
    public string Name { get; set; } = null!;
    public decimal Price { get; set; }
}
