/*
 * Builds LINQ expression trees for filtering and sorting queries. ExpressionParameterReplacer
 * rewrites one lambda's parameters into another's, so AndAlso and OrElse can merge two predicates
 * into a single lambda with one shared parameter that a query provider can compile or translate.
 * The sorting methods turn a property name into a key-selector lambda and call the Queryable
 * ordering methods through reflection handles resolved once, and GetPropertyInfo pulls the
 * property out of a member-access lambda.
 */
using ZALTEREL.Internal.Common.Consts;
using System.Linq.Expressions;
using System.Reflection;

namespace ZALTEREL.Internal.Common.Helpers.ExpressionHelpers
{
    /// <summary>
    /// Replaces every reference to a mapped parameter with its partner and leaves the rest of the
    /// tree as it is; parameters missing from the map pass through untouched.
    /// </summary>
    public class ExpressionParameterReplacer : ExpressionVisitor
    {
        private IDictionary<ParameterExpression, ParameterExpression> ParameterReplacements { get; set; }

        public ExpressionParameterReplacer(IList<ParameterExpression> fromParameters, IList<ParameterExpression> toParameters)
        {
            ParameterReplacements = new Dictionary<ParameterExpression, ParameterExpression>();
            // Parameters are paired by position and pairing stops at the shorter list; a repeated
            // from-parameter makes Add throw.
            for (int i = 0; i != fromParameters.Count && i != toParameters.Count; i++)
            {
                ParameterReplacements.Add(fromParameters[i], toParameters[i]);
            }
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            ParameterExpression replacement;
            if (ParameterReplacements.TryGetValue(node, out replacement))
            {
                node = replacement;
            }
            return base.VisitParameter(node);
        }
    }

    public static class QueryHelper
    {
        /// <summary>
        /// Resolved once when the class is first used; requiring two parameters selects the
        /// overload without a comparer, and Single throws during type initialization unless exactly
        /// one method matches.
        /// </summary>
        private static readonly MethodInfo OrderByMethod =
        typeof(Queryable).GetMethods().Single(
            method => method.Name == "OrderBy" && method.GetParameters().Length == 2);

        private static readonly MethodInfo OrderByDescendingMethod =
            typeof(Queryable).GetMethods().Single(
                method => method.Name == "OrderByDescending" && method.GetParameters().Length == 2);

        /// <summary>
        /// Tests the existence of a property on a type
        /// </summary>
        /// <typeparam name="T">Type which we want to check</typeparam>
        /// <param name="source">Query</param>
        /// <param name="propertyName">Name of the property</param>
        /// <returns>True if exist, false otherwise</returns>
        public static bool PropertyExists<T>(this IQueryable<T> source, string propertyName)
        {
            return typeof(T).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) != null;
        }

        /// <summary>
        /// Generates a new lambda expression by combining the two lambda expressions with the And keyword.
        /// </summary>
        /// <typeparam name="T">The type of the first input parameter of the expression.</typeparam>
        /// <param name="expression1">The first expression. Not null.</param>
        /// <param name="expression2">The second expression. Not null.</param>
        /// <returns>A new lambda expression from the combination of the two lambda expressions.</returns>
        public static Expression<Func<T, bool>> AndAlso<T>(this Expression<Func<T, bool>> expression1, Expression<Func<T, bool>> expression2)
        {
            // If either predicate is null the other is returned as is, and two nulls give null.
            if (expression2 == null)
                return expression1;
            if (expression1 == null)
                return expression2;

            // The second body is rebound to the first lambda's parameter before the bodies are
            // joined; without this the result would refer to a parameter outside its lambda and
            // fail to compile or translate. Example: x => x.Age > 18 and y => y.Active become x =>
            // x.Age > 18 && x.Active.
            var combined = Expression.Lambda<Func<T, bool>>(
                Expression.AndAlso(expression1.Body, (new ExpressionParameterReplacer(expression2.Parameters, expression1.Parameters)).Visit(expression2.Body)),
                expression1.Parameters);
            return combined;
        }

        /// <summary>
        /// Generates a new lambda expression by combining the two lambda expressions with the Or keyword.
        /// </summary>
        /// <typeparam name="T">The type of the first input parameter of the expression.</typeparam>
        /// <param name="expression1">The first expression. Not null.</param>
        /// <param name="expression2">The second expression. Not null.</param>
        /// <returns>A new lambda expression from the combination of the two lambda expressions.</returns>
        public static Expression<Func<T, bool>> OrElse<T>(this Expression<Func<T, bool>> expression1, Expression<Func<T, bool>> expression2)
        {
            if (expression2 == null)
                return expression1;
            if (expression1 == null)
                return expression2;

            // Same rebinding as AndAlso, joined with a short-circuit OR.
            var combined = Expression.Lambda<Func<T, bool>>(
                Expression.OrElse(expression1.Body, (new ExpressionParameterReplacer(expression2.Parameters, expression1.Parameters)).Visit(expression2.Body)),
                expression1.Parameters);
            return combined;
        }

        public static IQueryable<T> OrderByProperty<T>(this IQueryable<T> source, string propertyName, BaseConst.SortOrderFilter sortOrder)
        {
            // Only ascend sorts ascending; every other filter value sorts descending.
            if (sortOrder == BaseConst.SortOrderFilter.ascend)
                return source.OrderByProperty<T>(propertyName);
            else
                return source.OrderByPropertyDescending<T>(propertyName);
        }
        public static IQueryable<T> OrderByProperty<T>(this IQueryable<T> source, string propertyName)
        {
            // The lookup ignores case, and an unknown name returns the query unsorted instead of
            // throwing.
            if (typeof(T).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) == null)
            {
                return source;
            }

            ParameterExpression parameter = Expression.Parameter(typeof(T));
            MemberExpression property = Expression.Property(parameter, propertyName);
            LambdaExpression lambda = Expression.Lambda(property, parameter);

            // OrderBy is closed over the element type and the property's type, for example
            // OrderBy<T, DateTime> for a DateTime property, then invoked as a static call; like
            // any OrderBy it replaces an earlier ordering rather than adding a secondary key.
            MethodInfo orderByMethod = OrderByMethod.MakeGenericMethod(typeof(T), property.Type);
            var result = orderByMethod.Invoke(null, new object[] { source, lambda });
            return (IQueryable<T>)result;
        }
        public static IQueryable<T> OrderByPropertyDescending<T>(this IQueryable<T> source, string propertyName)
        {
            if (typeof(T).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) == null)
            {
                return source;
            }

            ParameterExpression parameter = Expression.Parameter(typeof(T));
            MemberExpression property = Expression.Property(parameter, propertyName);
            LambdaExpression lambda = Expression.Lambda(property, parameter);

            // Mirrors OrderByProperty but uses the OrderByDescending handle.
            MethodInfo orderByMethod = OrderByDescendingMethod.MakeGenericMethod(typeof(T), property.Type);
            var result = orderByMethod.Invoke(null, new object[] { source, lambda });
            return (IQueryable<T>)result;
        }
        public static string GetPropertyName<TSource, TProperty>(Expression<Func<TSource, TProperty>> propertyLambda)
        {

            // Returns just the name of the property picked out by GetPropertyInfo.
            return GetPropertyInfo(propertyLambda)?.Name;
        }

        public static PropertyInfo GetPropertyInfo<TSource, TProperty>(Expression<Func<TSource, TProperty>> propertyLambda)
        {
            // Only a direct member access body is accepted, such as x => x.Name; a method call
            // throws, and so does a value-type property selected into an object result, because
            // that body is wrapped in a conversion.
            if (!(propertyLambda.Body is MemberExpression member))
            {
                throw new ArgumentException(
                    $"Expression '{propertyLambda}' refers to a method, not a property.");
            }

            if (!(member.Member is PropertyInfo propInfo))
            {
                throw new ArgumentException(
                    $"Expression '{propertyLambda}' refers to a field, not a property.");
            }

            Type type = typeof(TSource);
            // TSource must be the type the property was reflected from or a subclass of it.
            if (propInfo.ReflectedType != null && type != propInfo.ReflectedType &&
                !type.IsSubclassOf(propInfo.ReflectedType))
            {
                throw new ArgumentException(
                    $"Expression '{propertyLambda}' refers to a property that is not from type {type}.");
            }

            return propInfo;
        }
    }
}
