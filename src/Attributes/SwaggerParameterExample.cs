/*
 * One named example value shown for a query parameter in the Swagger document.
 */
namespace ZALTEREL.Internal.Common.Attributes;

public class SwaggerParameterExample
{
    public string Name { get; set; } = null!;
    public string Value { get; set; } = null!;
}
