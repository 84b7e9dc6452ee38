/*
 * Wraps every response in one envelope. The rest of the pipeline writes into a memory buffer, and
 * the buffered body is then replaced by a camel-cased JSON ResponseDto or DataResponseDto and
 * copied to the real response stream. The body of a 200 or any other success status but 204
 * becomes Data of a 200, parsed when it is valid JSON and otherwise kept as text. A 204 becomes a
 * 200 with null data, and any other status keeps its code with COMMON_NOT_FOUND. Exceptions become
 * an envelope written straight to the original stream, and endpoints marked with
 * IgnoreResponseDataFormatAttribute skip all of this.
 */
using ZALTEREL.Internal.Common.Attributes;
using ZALTEREL.Internal.Common.Exceptions;
using ZALTEREL.Internal.Common.Helpers.ValidateHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ZALTEREL.Internal.Common.Helpers.SessionHelpers;

namespace ZALTEREL.Internal.Common.Extensions.Middlewares;

public class ResponseDataFormatMiddleware
{
    private readonly RequestDelegate _next;

    public ResponseDataFormatMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, ISessionService sessionService)
    {
        // The endpoint and its metadata are only available if routing ran before this middleware.
        Endpoint endpoint = context.Features.Get<IEndpointFeature>()?.Endpoint;
        var attr = endpoint?.Metadata.GetMetadata<IgnoreResponseDataFormatAttribute>();
        if (attr != null)
        {
            await _next(context);
            return;
        }

        using var newBody = new MemoryStream();

        // INFO: we will modify the original response stream
        Stream originalBody = context.Response.Body;
        try
        {
            // INFO: switch original response stream with the memory stream
            context.Response.Body = newBody;

            await _next(context);

            object response;
            if (context.Response.StatusCode is >= 200 and < 300 and not (int)HttpStatusCode.NoContent)
            {
                context.Response.StatusCode = (int)HttpStatusCode.OK;

                // INFO: read back the response body from response stream memory
                newBody.Seek(0, SeekOrigin.Begin);
                // The reader is not disposed, because disposing it would close newBody, which
                // ModifyResponseAsync still writes into.
                string bodyText = await new StreamReader(newBody).ReadToEndAsync();
                if (!ValidateHelper.IsNullOrEmpty(bodyText))
                {
                    object data;
                    if (ValidateHelper.IsValidJson(bodyText))
                    {
                        // Deserializing without a type yields JToken values, so a body {"id":1} is
                        // nested as an object in Data instead of as an escaped string.
                        data = JsonConvert.DeserializeObject(bodyText);
                    }
                    else
                    {
                        data = bodyText;
                    }

                    response = CreateDataResponse((int)HttpStatusCode.OK, "COMMON_SUCCESS", data);
                }
                else
                {
                    response = CreateResponse((int)HttpStatusCode.OK, "COMMON_SUCCESS");
                }
            }
            else if (context.Response.StatusCode == (int)HttpStatusCode.NoContent)
            {
                // Changed to 200 because a 204 response cannot carry the envelope body.
                context.Response.StatusCode = (int)HttpStatusCode.OK;

                response = CreateDataResponse((int)HttpStatusCode.OK, "COMMON_NO_CONTENT", null);
            }
            else
            {
                // Any other status that finishes without an exception, such as 400 or 401, gets
                // this message code, and the body the handler wrote is discarded.
                response = CreateResponse(context.Response.StatusCode, "COMMON_NOT_FOUND");
            }

            await ModifyResponseAsync(context.Response, response);

            // INFO: copy the contents of the new memory stream (which contains the response) to the original stream, which is then returned to the client.
            context.Response.Body.Seek(0, SeekOrigin.Begin);
            await newBody.CopyToAsync(originalBody);
            context.Response.Body = originalBody;
        }
        catch (Exception ex)
        {
            DefaultContractResolver contractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            };

            object data = null;
            object response;
            // An AppException supplies its own status and message code, and a non-empty Value is
            // put into Data.
            if (ex is AppException appEx)
            {
                if (!ValidateHelper.IsNullOrEmpty(appEx.Value))
                {
                    data = appEx.Value;
                    response = CreateDataResponse((int)appEx.StatusCode, appEx.Message, data);
                }
                else
                {
                    response = CreateResponse((int)appEx.StatusCode, appEx.Message);
                }

                context.Response.StatusCode = (int)appEx.StatusCode;
            }
            else
            {
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                response = CreateResponse((int)HttpStatusCode.InternalServerError, "COMMON_INTERNAL_SERVER_ERROR", ex.Message);
            }

            // The original stream is restored before writing, so the error envelope goes directly
            // to the client and anything buffered by the failed request is dropped.
            context.Response.Body = originalBody;

            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(
                JsonConvert.SerializeObject(response, new JsonSerializerSettings
                {
                    ContractResolver = contractResolver,
                    Formatting = Formatting.Indented
                }));
        }
    }

    /// <summary>
    /// Replaces the buffer's content with the serialized envelope and sets Content-Length to the
    /// new byte count.
    /// </summary>
    private async Task ModifyResponseAsync(HttpResponse response, object newBody)
    {
        using (var reader = new StreamReader(response.Body, leaveOpen: true))
        {
            DefaultContractResolver contractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy()
            };

            string modifiedResponse = JsonConvert.SerializeObject(newBody, new JsonSerializerSettings
            {
                ContractResolver = contractResolver,
                Formatting = Formatting.Indented
            });

            // Truncate the body stream before writing the result into it, because
            // some data could be left in the response body stream
            response.Body.SetLength(0);
            response.ContentType = "application/json";
            using (var writer = new StreamWriter(response.Body, leaveOpen: true))
            {
                await writer.WriteAsync(modifiedResponse);
                // The writer is flushed before Body.Length is read, because characters still held
                // in the writer's buffer would otherwise not be counted.
                await writer.FlushAsync();

                response.ContentLength = response.Body.Length;
            }
        }
    }

    private object CreateDataResponse(int statusCode, string messageCode, object data, string message = null)
    {
        return new DataResponseDto<object>
        {
            Code = statusCode,
            MessageCode = messageCode,
            Message = message,
            Data = data
        };
    }

    private object CreateResponse(int statusCode, string messageCode, string message = null)
    {
        return new ResponseDto
        {
            Code = statusCode,
            MessageCode = messageCode,
            Message = message
        };
    }
}

public static class ResponseDataFormatMiddlewareExtensions
{
    public static IApplicationBuilder UseResponseDataFormatMiddleware(
        this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<ResponseDataFormatMiddleware>();
    }
}
