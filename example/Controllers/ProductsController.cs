/*
 * Lists, reads, saves, deletes and exports products through the library's repository.
 */
using System.Linq.Expressions;
using System.Net;
using Example.Dtos;
using Example.Entities;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NPOI.XSSF.UserModel;
using ZALTEREL.Internal.Common.Attributes;
using ZALTEREL.Internal.Common.Consts;
using ZALTEREL.Internal.Common.Exceptions;
using ZALTEREL.Internal.Common.Helpers.ExcelHelpers;
using ZALTEREL.Internal.Common.Helpers.ExpressionHelpers;
using ZALTEREL.Internal.Common.Helpers.MappingHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;
using ZALTEREL.Internal.Common.Reponsitories;

namespace Example.Controllers;

[ApiController]
[Route("api/products")]
public class ProductsController : ControllerBase
{
    /// <summary>
    /// Program registers the open generic repository as scoped, so each request gets its own
    /// instance of this repository.
    /// </summary>
    private readonly IRepository<Product> _repository;

    public ProductsController(IRepository<Product> repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Lists products one page at a time.
    /// </summary>
    [HttpGet]
    public async Task<PagingDto<ProductDto>> List([FromQuery] ProductFilterDto filter)
    {
        // The null test sits inside the expression, so a missing SearchKeywords makes the
        // predicate true for every row and no name filter applies. The lambda captures filter, so
        // its values are read when the query runs.
        Expression<Func<Product, bool>> where = x => filter.SearchKeywords == null || x.Name.Contains(filter.SearchKeywords);
        // AndAlso joins the price test only when MinPrice is given. For example, MinPrice 10 keeps
        // products priced 10 or more.
        if (filter.MinPrice != null) where = where.AndAlso(x => x.Price >= filter.MinPrice);
        var query = _repository.Find(where);
        if (filter.SortColumn != null)
        {
            // The result of TryParse is ignored. A null or unknown SortOrder leaves sortOrder at
            // its default value, the first member, ascend. Member names are lower-case, so
            // "descend" parses and "Descend" does not.
            Enum.TryParse(filter.SortOrder, out BaseConst.SortOrderFilter sortOrder);
            query = query.OrderByProperty(filter.SortColumn, sortOrder);
        }

        // Count runs on the filtered and sorted query before Skip and Take, so total counts every
        // match and not just this page.
        var total = await query.CountAsync();
        // PageIndex counts from 1. Page 3 with Size 20 skips (3 - 1) * 20 = 40 rows and takes the
        // next 20.
        var items = await query.Skip((filter.PageIndex - 1) * filter.Size).Take(filter.Size).ToListAsync();
        // PagingDto takes the mapped page and the total together as one tuple.
        return new PagingDto<ProductDto>((await Mapper.Auto<ProductDto>(items), total));
    }

    /// <summary>
    /// Reads one product; an unknown id answers with no content.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ProductDto?> Get(string id) => await Mapper.Auto<ProductDto>(await _repository.FindById(id));

    /// <summary>
    /// Creates a product, or updates the one whose Id is given.
    /// </summary>
    [HttpPost]
    [Transaction]
    public async Task<ProductDto> Save(ProductSaveDto payload)
    {
        // A null Id asks the repository for a new entity. A given Id must match a stored product,
        // or the AppException answers 404 with the PRODUCT_NOT_FOUND code.
        var product = payload.Id == null
            ? await _repository.Create()
            : await _repository.FindById(payload.Id) ?? throw new AppException(HttpStatusCode.NotFound, "PRODUCT_NOT_FOUND");
        // The payload's properties are copied by name onto the tracked or new entity before it is
        // saved.
        await Mapper.Auto(payload, product);
        // The entity that Save returns is mapped to the DTO, so the response shows values as
        // saved.
        return await Mapper.Auto<ProductDto>(await _repository.Save(product));
    }

    /// <summary>
    /// Soft-deletes a product.
    /// </summary>
    [HttpDelete("{id}")]
    [Transaction]
    public async Task<IActionResult> Delete(string id)
    {
        // The deletion runs through the repository inside the action's transaction. A successful
        // call answers 204 with no body.
        await _repository.DeleteById(id);
        return NoContent();
    }

    /// <summary>
    /// Exports every product to an Excel workbook.
    /// </summary>
    [HttpGet("export")]
    [IgnoreResponseDataFormat]
    public async Task<FileContentResult> Export()
    {
        var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("Products");
        var textStyle = ExcelHelper.CustomCellStyleTableContent_String(workbook, 1);
        // This style gives the price cells a "#,##0.00" format, so 1234.5 shows as 1,234.50.
        var numberStyle = ExcelHelper.CustomCellStyleTableContent_Number_N2(workbook, 3);
        // With no expression, FindAll loads all products into one list before any row is written.
        var products = await _repository.FindAll();
        for (var i = 0; i < products.Count; i++)
        {
            // Row numbers start at 0 and there is no header row, so product i lands on sheet row
            // i.
            var row = sheet.CreateRow(i);
            ExcelHelper.CustomCellValueString(row.CreateCell(0), products[i].Name, textStyle);
            ExcelHelper.CustomCellValueNumber(row.CreateCell(1), products[i].Price, numberStyle);
        }

        // DownloadWorkbook turns the workbook into bytes, which are sent as an xlsx attachment.
        // IgnoreResponseDataFormat keeps those bytes out of the response envelope.
        return File(ExcelHelper.DownloadWorkbook(workbook),
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "products.xlsx");
    }
}
