/*
 * Reads and stages changes to one entity type, with soft delete and table and row locks.
 */
using System.Linq.Expressions;

namespace ZALTEREL.Internal.Common.Reponsitories;

/// <summary>
/// The new() constraint lets an implementation construct T, which Create returns without being
/// given one.
/// </summary>
public interface IRepository<T> where T : Models.Entities.BaseEntity, new()
{
    IEnumerable<T> Table { get; }
    Task LockEntity();
    Task RowLock(string whereCond);
    Task RowLockById(string id);
    IQueryable<T> AsQueryable();
    /// <summary>
    /// A null expression is allowed. The result is still a query, so callers such as
    /// ProductsController can add sorting, counting and paging before it runs.
    /// </summary>
    IQueryable<T> Find(Expression<Func<T, bool>>? expression = null);
    Task<T> Create();
    Task<T> Save(T obj, string? userId = null);
    Task DeleteById(string id, string? userId = null);
    Task Delete(T obj, string? userId = null);
    Task RemoveById(string id);
    Task Commit();
    Task<bool> Any(Expression<Func<T, bool>>? expression = null);
    Task<int> Count(Expression<Func<T, bool>>? expression = null);
    /// <summary>
    /// FindAll returns a loaded list, not a query. With no expression it holds every row the
    /// context's query filters let through.
    /// </summary>
    Task<List<T>> FindAll(Expression<Func<T, bool>>? expression = null);
    Task<T?> FindById(string id);
    Task<T?> FindOne(Expression<Func<T, bool>>? expression = null);
}
