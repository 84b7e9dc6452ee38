/*
 * Marks a controller or action that TransactionMiddleware runs inside a database transaction.
 */
namespace ZALTEREL.Internal.Common.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class TransactionAttribute : Attribute
{
}
