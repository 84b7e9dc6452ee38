/*
 * Marks a controller or action whose response is sent as written, outside the response envelope.
 */
namespace ZALTEREL.Internal.Common.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class IgnoreResponseDataFormatAttribute : Attribute
{
}
