/*
 * Lists the names of an enum as the allowed values of a query parameter in the Swagger document.
 */
namespace ZALTEREL.Internal.Common.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public class SwaggerParameterEnumAttribute : Attribute
{
    public SwaggerParameterEnumAttribute(Type enumType)
    {
        Options = Enum.GetNames(enumType);
    }

    public string[] Options { get; }
}
