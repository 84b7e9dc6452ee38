/*
 * Catches exceptions from the rest of the pipeline. An AppException is rethrown unchanged. Any
 * other exception is recorded in an app log built from the request, written to the local logger
 * and posted to the logging service, then replaced by an InternalException that carries only the
 * generated error code. That code is the current local time formatted with the ErrorCodeTemplate
 * setting, which links the error the client sees to the log entry.
 */
using ZALTEREL.Internal.Common.Exceptions;
using ZALTEREL.Internal.Common.Helpers.WebApplicationHelpers;
using ZALTEREL.Internal.Common.Models.DTOs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ZALTEREL.Internal.Common.Consts;
using ZALTEREL.Internal.Common.Services.Interfaces;
using ZALTEREL.Internal.Common.Helpers.SessionHelpers;

namespace ZALTEREL.Internal.Common.Extensions.Middlewares;

public class ErrorLogMiddleware
{
    private readonly RequestDelegate _next;

    public ErrorLogMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, ILogger<ErrorLogMiddleware> logger, ISessionService sessionService, IConfiguration configuration, IMicroserviceService microserviceService)
    {
        // Built on every request before _next runs, although it is only used when a
        // non-AppException is caught.
        var errorLog = await LoggingHelper.CreateAppLog(context);

        try
        {
			await _next(context);
		}
        catch (Exception exCatched)
        {
            if (exCatched is not AppException)
            {
                errorLog.Type = exCatched.GetType().ToString();
                errorLog.Message = exCatched.Message;
                errorLog.StackTrace = exCatched.StackTrace;
                errorLog.StatusCode = (int)HttpStatusCode.InternalServerError;
                errorLog.Code = DateTime.Now.ToString(configuration["ErrorCodeTemplate"]);

                logger.LogError(exCatched, errorLog.Code);

                // A failure to send the log is only logged locally, so the InternalException below
                // is still thrown.
                try
                {
                    await microserviceService.SendAsync(configuration["LoggingEndpoints:CreateAppLog"], errorLog, "application/json");
                }
                catch (Exception exInternal)
                {
                    logger.LogError(exInternal, DateTime.Now.ToString(configuration["ErrorCodeTemplate"]));
                }

                throw new InternalException(errorLog.Code);
            }

            throw;
        }
	}
}

public static class ErrorLogMiddlewareExtensions
{
    public static IApplicationBuilder UseErrorLogMiddleware(
        this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<ErrorLogMiddleware>();
    }
}
