/*
 * Registers and serves Swagger only when the UseSwagger setting is true; both methods read the
 * same key, so the generator and the UI are switched on or off together. Convert.ToBoolean treats
 * a missing value as false and throws on text other than true or false.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using ZALTEREL.Internal.Common.Extensions.SwaggerFilters;

namespace ZALTEREL.Internal.Common.Helpers.WebApplicationHelpers;

public static class SwaggerHelper
{
    public static IServiceCollection AddEnviromentSwagger(this WebApplicationBuilder builder)
    {
        if (Convert.ToBoolean(builder.Configuration.GetSection("UseSwagger").Value))
        {
            builder.Services.AddSwaggerGen(c =>
            {
                c.ParameterFilter<SwaggerParameterFilter.CustomParameterFilter>();
                // The scheme is an API key in the Authorization header, so the UI sends the
                // entered text unchanged; with the session service's prefix stripping, both
                // "Bearer xyz" and plain "xyz" reach it as "xyz".
                c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
                {
                    Description = "JWT Authorization header using the Bearer scheme",
                    Name = "Authorization",
                    In = ParameterLocation.Header,
                    Type = SecuritySchemeType.ApiKey,
                    Scheme = "Bearer"
                });
                // Requiring the Bearer scheme declared above for every operation makes the UI
                // attach the header to all calls.
                c.AddSecurityRequirement(new OpenApiSecurityRequirement
                {
                    {
                        new OpenApiSecurityScheme
                        {
                            Reference = new OpenApiReference
                            {
                                Type = ReferenceType.SecurityScheme,
                                Id = "Bearer"
                            },
                            Scheme = "oauth2",
                            Name = "Bearer",
                            In = ParameterLocation.Header,
                        },
                        new List<string>()
                    }
                });
                // The XML documentation file is looked for beside the binaries and named after the
                // ApplicationName setting, so MyApi becomes MyApi.xml.
                var fileName = builder.Configuration["ApplicationName"] + ".xml";
                var filePath = Path.Combine(AppContext.BaseDirectory, fileName);
                c.IncludeXmlComments(filePath);
            });
        }
        return builder.Services;
    }
    public static IApplicationBuilder UseEnviromentSwagger(this WebApplication app)
    {
        if (Convert.ToBoolean(app.Configuration.GetSection("UseSwagger").Value))
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }
        return app;
    }
}
