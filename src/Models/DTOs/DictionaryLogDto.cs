/*
 * A single key and value pair for log data.
 */
namespace ZALTEREL.Internal.Common.Models.DTOs;

public class DictionaryLogDto
{
    public string Key { get; set; } = null!;
    public string Value { get; set; } = null!;
}
