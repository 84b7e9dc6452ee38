/*
 * Tests of Mapper: copying by name, nested objects and lists, NotMapped and the nullability rule.
 */
using System.ComponentModel.DataAnnotations.Schema;
using ZALTEREL.Internal.Common.Helpers.MappingHelpers;

namespace ZALTEREL.Internal.Common.Tests.Helpers;

public class MapperTests
{
    /// <summary>
    /// Line and LineDto share property names, so nested objects and list items map field by field.
    /// </summary>
    public class Line { public string Sku { get; set; } = null!; public int Quantity { get; set; } }
    public class LineDto { public string Sku { get; set; } = null!; public int Quantity { get; set; } }
    public class Order
    {
        public string Name { get; set; } = null!;
        public string? Note { get; set; }
        public string? Secret { get; set; }
        public int? Count { get; set; }
        public Line? Main { get; set; }
        public List<Line> Lines { get; set; } = new();
    }
    public class OrderDto
    {
        public string Name { get; set; } = "kept";
        public string? Note { get; set; } = "cleared";
        /// <summary>
        /// NotMapped on the target property keeps Mapper from writing it, which is why 742 sees
        /// null although the source Secret is "s".
        /// </summary>
        [NotMapped] public string? Secret { get; set; }
        /// <summary>
        /// Count is int here but int? on Order, and its initializer 7 shows whether a null source
        /// overwrote it.
        /// </summary>
        public int Count { get; set; } = 7;
        public LineDto? Main { get; set; } = new();
        /// <summary>
        /// Lines starts null, so Mapper itself must build the target list.
        /// </summary>
        public List<LineDto> Lines { get; set; } = null!;
    }

    [Fact]
    public async Task PropertiesNestedObjectsAndListsCopyByName()
    {
        var order = new Order
        {
            Name = "o1", Secret = "s", Main = new Line { Sku = "A", Quantity = 2 },
            Lines = { new Line { Sku = "B", Quantity = 3 }, new Line { Sku = "C", Quantity = 4 } }
        };

        // The generic overload creates a new OrderDto and fills it from the source.
        var dto = await Mapper.Auto<OrderDto>(order);

        Assert.Equal("o1", dto.Name);
        Assert.Null(dto.Secret);
        Assert.Equal(("A", 2), (dto.Main!.Sku, dto.Main.Quantity));
        Assert.Equal(new[] { "B", "C" }, dto.Lines.Select(x => x.Sku));
        Assert.Equal(4, dto.Lines[1].Quantity);
    }

    [Fact]
    public async Task NullsReachOnlyNullableProperties()
    {
        // The overload that takes a target fills an existing object. A null source value is
        // written only to nullable targets: Note and Main become null, while Name keeps "kept" and
        // Count keeps 7.
        var dto = await Mapper.Auto(new Order { Name = null! }, new OrderDto());

        Assert.Equal("kept", dto.Name);
        Assert.Null(dto.Note);
        Assert.Null(dto.Main);
        Assert.Equal(7, dto.Count);
        // A null source maps to null, not to an empty DTO.
        Assert.Null(await Mapper.Auto<OrderDto>((object?)null));
    }

    [Fact]
    public async Task TheListOverloadKeepsOrder()
    {
        // Fifty items give enough elements for the order check to catch reordering; each Quantity
        // stays 0.
        var lines = Enumerable.Range(0, 50).Select(i => new Line { Sku = i.ToString() }).ToList();

        var dtos = await Mapper.Auto<LineDto>(lines);

        Assert.Equal(lines.Select(x => x.Sku), dtos.Select(x => x.Sku));
        // A null list maps to an empty list, not to null.
        Assert.Empty(await Mapper.Auto<LineDto>((IEnumerable<object>?)null));
    }
}
