/*
 * Converts a camel-case name to snake case and pluralises only the last word, so "OrderItem"
 * becomes "order_item" and then "order_items".
 */
using Newtonsoft.Json.Serialization;
using PluralizeService.Core;
using System.Linq;

namespace ZALTEREL.Internal.Common.Helpers.ConvertHelpers;

public static class ConvertHelper
{
    public static string ConvertCamelCaseToSnakeCasePlural(this string input)
    {
        var convertor = new SnakeCaseNamingStrategy();
        string result = convertor.GetPropertyName(input, false);
        var wordArr = result.Split("_");
        var lastWord = wordArr[wordArr.Count() - 1];
        wordArr[wordArr.Count() - 1] = PluralizationProvider.Pluralize(lastWord);
        result = string.Join("_", wordArr);
        return result;
    }
}
