/*
 * Adds a named example value to a query parameter in the Swagger document.
 */
namespace ZALTEREL.Internal.Common.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public class SwaggerParameterExamplesAttribute : Attribute
{
    public SwaggerParameterExamplesAttribute(string name, string value)
    {
        Examples = new List<SwaggerParameterExample> { new() { Name = name, Value = value } };
    }

    public List<SwaggerParameterExample> Examples { get; }
}
