/*
 * Tests of ValidateHelper's string checks and type tests against the rules in its comments.
 */
using ZALTEREL.Internal.Common.Helpers.ValidateHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;

namespace ZALTEREL.Internal.Common.Tests.Helpers;

/// <summary>
/// Pins down ValidateHelper's string rules with inputs at each rule's edge, one on each side. It
/// also checks how the type tests tell framework types, collections and the project's own DTOs
/// apart.
/// </summary>
public class ValidateHelperTests
{
    [Fact]
    public void StringChecksAnswerAsTheirCommentsSay()
    {
        Assert.True("   ".IsNullOrEmpty());
        // The same blank text counts as empty only through the string overload. Cast to object it
        // does not, since the overload is picked by the static type.
        Assert.False(((object)"   ").IsNullOrEmpty());
        Assert.True(new List<string>().IsNullOrEmpty());

        // A trailing decimal point is allowed but a leading one is not. An empty string passes as
        // a number, while a minus sign fails it.
        Assert.True("12.".IsValidDecimal());
        Assert.False(".5".IsValidDecimal());
        Assert.True("".IsValidNumber());
        Assert.False("-1".IsValidNumber());
        Assert.True("a-b".IsValidRegularString());
        Assert.False("a b".IsValidRegularString());
        Assert.True("Nguyễn Văn-An".IsValidUnicodeString());
        // Single spaces and hyphens between words pass, but a doubled space or a trailing hyphen
        // fails.
        Assert.False("a  b".IsValidUnicodeString());
        Assert.False("ab-".IsValidUnicodeString());
        Assert.True("McDonald".IsValidUnicodeName());
        // Mixed case passes, while all capitals or any digit fails.
        Assert.False("JOHN".IsValidUnicodeName());
        Assert.False("R2D2".IsValidUnicodeName());
        Assert.True("a.b@example.com".IsValidEmail());
        Assert.False("Name <a@example.com>".IsValidEmail());
        Assert.False("a@example.com.".IsValidEmail());
        Assert.True("(555) 123-4567".IsValidPhone());
        Assert.False("12-34".IsValidPhone());
        Assert.True("0912345678".IsValidVietnamPhone());
        Assert.True("+84912345678".IsValidVietnamPhone());
        Assert.False("0112345678".IsValidVietnamPhone());
        Assert.True(Guid.NewGuid().ToString().IsValidId());
        Assert.False("not-a-guid".IsValidId());
        Assert.True("Abcdef1!".IsValidPassword());
        // This password differs from the accepted one only by lacking a capital letter.
        Assert.False("abcdef1!".IsValidPassword());
        Assert.True("{\"a\":[1]}".IsValidJson());
        // A bare number is refused even though it parses as JSON.
        Assert.False("42".IsValidJson());
        Assert.False("{\"a\":".IsValidJson());
    }

    [Fact]
    public void TypeTestsTellFrameworkCollectionAndCustomTypesApart()
    {
        Assert.True(typeof(int).IsSystemObjectType());
        Assert.False(typeof(PagingDto<int>).IsSystemObjectType());
        Assert.True(typeof(List<int>).IsEnumerableType());
        // Arrays are not counted as enumerable types by this test, while List<int> is.
        Assert.False(typeof(int[]).IsEnumerableType());
        // The dictionary counts as a framework collection even though its values are custom DTOs.
        Assert.True(typeof(Dictionary<string, PagingDto<int>>).IsEnumerableSystemType());
        Assert.True(typeof(List<EndpointCacheDto>).IsEnumerableCustomObjectType());
        Assert.True(typeof(EndpointCacheDto).IsCustomObjectType());
        Assert.False(typeof(string).IsCustomObjectType());
        Assert.True(new EndpointCacheDto().IsCustomObject());
        Assert.True(new List<string>().IsEnumerableSystem());
        Assert.True(new List<EndpointCacheDto>().IsEnumerableCustomObject());
    }
}
