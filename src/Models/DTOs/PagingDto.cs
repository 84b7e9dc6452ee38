/*
 * One page of results together with a total count.
 */
using System.ComponentModel;

namespace ZALTEREL.Internal.Common.Models.DTOs;

public class PagingDto<T>
{
    public PagingDto()
    {
        Items = new List<T>();
        Total = 0;
    }

    /// <summary>
    /// Items and Total are taken from the tuple as given, so Total is not computed from Items.
    /// </summary>
    public PagingDto((List<T> Items, int Total) payload)
    {
        Items = payload.Items;
        Total = payload.Total;
    }

    public List<T> Items { get; set; }

    [DefaultValue(0)]
    public int Total { get; set; }
}
