/*
 * Runs endpoints marked with TransactionAttribute inside a database transaction on the request's
 * DbContext of type T. After the rest of the pipeline finishes, changes are saved and committed;
 * on any exception, the transaction is rolled back and the exception rethrown. Unmarked endpoints
 * pass straight through.
 */
using ZALTEREL.Internal.Common.Attributes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading.Tasks;

namespace ZALTEREL.Internal.Common.Extensions.Middlewares;

public class TransactionMiddleware<T> where T : DbContext
{
    private readonly RequestDelegate _next;

    public TransactionMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, T dbContext)
    {
        Endpoint endpoint = context.Features.Get<IEndpointFeature>()?.Endpoint;
        var attr = endpoint?.Metadata.GetMetadata<TransactionAttribute>();
        if (attr != null)
        {
            await using var transaction = await dbContext.Database.BeginTransactionAsync();

            try
            {
                await _next(context);
                // Saving inside the transaction commits pending tracked changes together with
                // those the handlers already saved, and a failure here also causes a rollback.
                await dbContext.SaveChangesAsync();
                await transaction.CommitAsync();
            }
            catch (Exception)
            {
                await transaction.RollbackAsync();
                throw;
            }
        }
        else
        {
            await _next(context);
        }
    }
}

public static class TransactionMiddlewareExtensions
{
    public static IApplicationBuilder UseTransactionMiddleware<T>(
        this IApplicationBuilder builder) where T : DbContext
    {
        return builder.UseMiddleware<TransactionMiddleware<T>>();
    }
}
