/*
 * Clears the per-request session state, and when the UseSessionAuthentication setting is true,
 * reads the user token and then the system token before passing the request on.
 */
using ZALTEREL.Internal.Common.Helpers.SessionHelpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ZALTEREL.Internal.Common.Extensions.Middlewares;

public class SessionMiddleware
{	
    private readonly RequestDelegate _next;

    public SessionMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context, ISessionService sessionService, IConfiguration configuration)
    {
        await sessionService.Clear();
		// A missing setting gives null, which converts to false; any value other than true or
		// false throws FormatException.
		if (Convert.ToBoolean(configuration["UseSessionAuthentication"]))
		{
            await sessionService.ReadToken(true);
            await sessionService.ReadSystemToken(true);
        }

        await _next(context);
    }
}

public static class SessionMiddlewareExtensions
{
	public static IApplicationBuilder UseSessionMiddleware(
		this IApplicationBuilder builder)
	{
		return builder.UseMiddleware<SessionMiddleware>();
	}
}
