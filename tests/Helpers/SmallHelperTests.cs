/*
 * Tests of table naming and entity numbers.
 */
using ZALTEREL.Internal.Common.Helpers;
using ZALTEREL.Internal.Common.Helpers.ConvertHelpers;

namespace ZALTEREL.Internal.Common.Tests.Helpers;

/// <summary>
/// Checks that type names become snake-case table names with only the last word pluralised. It also
/// checks that generated entity numbers are eight upper-case base-36 characters by default, differ
/// across twenty draws and take an optional length.
/// </summary>
public class SmallHelperTests
{
    [Fact]
    public void TableNamesAreSnakeCaseWithThePluralLastWord()
    {
        Assert.Equal("order_items", "OrderItem".ConvertCamelCaseToSnakeCasePlural());
        Assert.Equal("categories", "Category".ConvertCamelCaseToSnakeCasePlural());
    }

    [Fact]
    public void EntityNumbersAreShortUpperCaseBase36AndDiffer()
    {
        var numbers = Enumerable.Range(0, 20).Select(_ => EntityNumberHelper.Generate()).ToList();

        Assert.All(numbers, n => Assert.Matches("^[0-9A-Z]{8}$", n));
        Assert.Equal(20, numbers.Distinct().Count());
        Assert.Equal(12, EntityNumberHelper.Generate(12).Length);
    }
}
