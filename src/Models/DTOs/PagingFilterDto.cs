/*
 * Base for list queries: a one-based page index, page size, keywords and sort settings.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using ZALTEREL.Internal.Common.Attributes;
using ZALTEREL.Internal.Common.Consts;

namespace ZALTEREL.Internal.Common.Models.DTOs;

public abstract class PagingFilterDto
{
    protected PagingFilterDto()
    {
        // Defaults give the first page of 25 when a request leaves these out.
        PageIndex = 1;
        Size = 25;
    }

    /// <summary>
    /// Range rejects zero or negative values when the model is validated.
    /// </summary>
    [DefaultValue(1)]
    [Range(1, int.MaxValue)]
    public int PageIndex { get; set; }

    [DefaultValue(25)]
    [Range(1, int.MaxValue)]
    public int Size { get; set; }

    public string? SearchKeywords { get; set; }

    public string? SortColumn { get; set; }

    /// <summary>
    /// The allowed sort-order values come from BaseConst.SortOrderFilter for the Swagger docs.
    /// </summary>
    [SwaggerParameterEnum(typeof(BaseConst.SortOrderFilter))]
    public string? SortOrder { get; set; }
}
