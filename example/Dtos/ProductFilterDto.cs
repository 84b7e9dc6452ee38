/*
 * The product list's query: paging, keywords on the name, sorting, and a lowest price.
 */
using ZALTEREL.Internal.Common.Attributes;
using ZALTEREL.Internal.Common.Models.DTOs;

namespace Example.Dtos;

public class ProductFilterDto : PagingFilterDto
{
    /// <summary>
    /// Only products at this price or above.
    /// </summary>
    [SwaggerParameterExamples("ten", "10")]
    public decimal? MinPrice { get; set; }
}
