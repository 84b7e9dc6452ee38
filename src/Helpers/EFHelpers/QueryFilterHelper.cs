/*
 * Adds a global query filter to an entity type so that it is combined with any filter already set
 * rather than replacing it. Both lambdas are rebound to one shared parameter and joined with
 * AndAlso.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace ZALTEREL.Internal.Common.Helpers.EFHelpers;

public static class QueryFilterHelper
{
    public static void AddQueryFilter<T>(
        this EntityTypeBuilder<T> entityTypeBuilder, Expression<Func<T, bool>> expression)
        where T : class, new()
    {
        // Both the new body and the existing body are rewritten onto this one parameter, because
        // bodies that refer to different parameter objects cannot form a single lambda.
        var parameter = Expression.Parameter(entityTypeBuilder.Metadata.ClrType);
        var body = ReplacingExpressionVisitor
            .Replace(expression.Parameters.Single(), parameter, expression.Body);

        var currentQueryFilter = entityTypeBuilder.Metadata.GetQueryFilter();
        if (currentQueryFilter != null)
        {
            var currentExpressionFilter = ReplacingExpressionVisitor.Replace(
                currentQueryFilter.Parameters.Single(), parameter, currentQueryFilter.Body);
            // The existing filter goes first, so adding A and then B gives A && B.
            body = Expression.AndAlso(currentExpressionFilter, body);
        }

        var lambdaExpression = Expression.Lambda(body, parameter);

        entityTypeBuilder.HasQueryFilter(lambdaExpression);
    }
}
