/*
 * A product to create, or to update when Id is given.
 */
namespace Example.Dtos;

public class ProductSaveDto
{
    public string? Id { get; set; }
    public string Name { get; set; } = null!;
    public decimal Price { get; set; }
}
