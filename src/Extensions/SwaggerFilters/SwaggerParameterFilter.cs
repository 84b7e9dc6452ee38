/*
 * A Swashbuckle parameter filter that copies the values from SwaggerParameterExamplesAttribute and
 * SwaggerParameterEnumAttribute on a model property into the generated OpenAPI parameter. Examples
 * become named entries, and options become enum strings on the schema. Only parameters bound from
 * a property, where context.PropertyInfo is set, are changed.
 */
using ZALTEREL.Internal.Common.Attributes;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZALTEREL.Internal.Common.Extensions.SwaggerFilters;

public class SwaggerParameterFilter
{
    public class CustomParameterFilter : IParameterFilter
    {
        public void Apply(OpenApiParameter parameter, ParameterFilterContext context)
        {

            IEnumerable<SwaggerParameterExamplesAttribute>? parameterExampleAttributes = null;
            IEnumerable<SwaggerParameterEnumAttribute>? parameterEnumAttributes = null;
            if (context.PropertyInfo != null)
            {
                parameterExampleAttributes = context.PropertyInfo.GetCustomAttributes<SwaggerParameterExamplesAttribute>();
                parameterEnumAttributes = context.PropertyInfo.GetCustomAttributes<SwaggerParameterEnumAttribute>();
            }

            if (parameterExampleAttributes != null && parameterExampleAttributes.Any()) AddExample(parameter, parameterExampleAttributes);
            if (parameterEnumAttributes != null && parameterEnumAttributes.Any()) AddEnum(parameter, parameterEnumAttributes);
        }

        public void AddExample(OpenApiParameter parameter, IEnumerable<SwaggerParameterExamplesAttribute> parameterExampleAttributes)
        {
            foreach (var parameterExampleAttribute in parameterExampleAttributes)
            {
                foreach (var example in parameterExampleAttribute.Examples)
                {
                    var openApiExample = new OpenApiExample() { Value = new OpenApiString(example.Value) };
                    // Examples is a dictionary, so this Add throws when two examples share a Name,
                    // even if they come from different attributes on the property, and the
                    // document fails to generate.
                    parameter.Examples.Add(example.Name, openApiExample);
                }
            }
        }

        public void AddEnum(OpenApiParameter parameter, IEnumerable<SwaggerParameterEnumAttribute> parameterEnumAttributes)
        {
            foreach (var parameterEnumAttribute in parameterEnumAttributes)
            {
                foreach (var option in parameterEnumAttribute.Options)
                {
                    // Options are added as strings whatever type the schema has, after any enum
                    // values already generated, and parameter.Schema must not be null.
                    parameter.Schema.Enum.Add(new OpenApiString(option));
                }
            }
        }
    }
}
