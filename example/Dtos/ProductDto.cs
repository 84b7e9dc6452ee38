/*
 * A product as the API returns it.
 */
namespace Example.Dtos;

public class ProductDto
{
    public string Id { get; set; } = null!;
    public string EntityNumber { get; set; } = null!;
    public string Name { get; set; } = null!;
    public decimal Price { get; set; }
    public int VersionNumber { get; set; }
    public string? CreatedBy { get; set; }
}
