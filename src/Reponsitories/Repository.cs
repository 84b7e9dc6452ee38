/*
 * Wraps an Entity Framework Core set for one entity type, adding audit stamping, version counting,
 * soft delete and PostgreSQL table and row locks. Save, Delete and RemoveById only stage changes
 * in the change tracker, and nothing reaches the database until Commit calls SaveChangesAsync. The
 * lock methods run SQL at once, so their locks last only as long as a transaction the caller has
 * opened. The read methods add no IsDeleted filter of their own.
 */
using System.Linq.Expressions;
using ZALTEREL.Internal.Common.Exceptions;
using ZALTEREL.Internal.Common.Helpers;
using ZALTEREL.Internal.Common.Helpers.SessionHelpers;
using ZALTEREL.Internal.Common.Helpers.ValidateHelpers;
using Microsoft.EntityFrameworkCore;

namespace ZALTEREL.Internal.Common.Reponsitories;

public class Repository<T> : IRepository<T> where T : Models.Entities.BaseEntity, new()
{
    protected readonly DbContext _context;
    protected readonly ISessionService _sessionService;
    protected readonly DbSet<T> table;
    protected readonly string tableName;

    public Repository(DbContext context, ISessionService sessionService)
    {
        _context = context;
        _sessionService = sessionService;
        table = _context.Set<T>();
        // The table name is read once from the context model, so T must be mapped to a table there
        // or this line fails.
        tableName = _context.Model.FindEntityType(typeof(T))!.GetTableName()!;
    }

    public async Task LockEntity()
    {
        // ACCESS EXCLUSIVE blocks every other reader and writer of the table until the surrounding
        // transaction ends.
        await _context.Database.ExecuteSqlRawAsync(
            $"LOCK TABLE {tableName} IN ACCESS EXCLUSIVE MODE");
    }

    public async Task RowLock(string whereCond)
    {
        // FOR NO KEY UPDATE locks the matching rows against other updates but still lets
        // foreign-key checks that point to them go ahead.
        await _context.Database.ExecuteSqlRawAsync($"SELECT * FROM {tableName} WHERE {whereCond} FOR NO KEY UPDATE");
    }

    public async Task RowLockById(string id)
    {
        // The doubled braces leave a literal {0} in the SQL, which ExecuteSqlRawAsync binds to id
        // as a parameter.
        await _context.Database.ExecuteSqlRawAsync($"SELECT * FROM {tableName} WHERE id = {{0}} FOR NO KEY UPDATE", id);
    }

    public virtual IEnumerable<T> Table => table;

    public virtual IQueryable<T> AsQueryable() => Table.AsQueryable();

    /// <summary>
    /// A null predicate becomes a match-all, and the query stays deferred until the caller
    /// enumerates it.
    /// </summary>
    public IQueryable<T> Find(Expression<Func<T, bool>>? expression = null) => table.Where(expression ?? (x => true));

    public virtual Task<T> Create()
    {
        var obj = new T();
        return Task.FromResult(obj);
    }

    /// <summary>
    /// Worked case: a new object with no Id gets a GUID, an entity number, version 1 and creator
    /// stamps, and is added. An existing object at version 3 goes to version 4 and is marked for
    /// update.
    /// </summary>
    public virtual async Task<T> Save(T obj, string? userId = null)
    {
        // When no userId is passed, or it is empty, the session user is used.
        if (userId.IsNullOrEmpty()) userId = await _sessionService.UserId();
        obj.ModifiedBy = userId;
        obj.ModifiedDateTime = DateTime.Now;
        if (!obj.Id.IsNullOrEmpty())
        {
            obj.VersionNumber += 1;
            table.Update(obj);
        }

        // This check must come after the update branch, because this block sets Id. Reversed, a
        // new object would also be updated and have its version bumped.
        if (obj.Id.IsNullOrEmpty())
        {
            obj.Id = Guid.NewGuid().ToString();
            obj.EntityNumber = EntityNumberHelper.Generate();
            obj.VersionNumber = 1;
            obj.CreatedBy = userId;
            obj.CreatedDateTime = DateTime.Now;
            await table.AddAsync(obj);
        }

        return obj;
    }

    public async Task DeleteById(string id, string? userId = null)
    {
        var obj = await FindById(id);
        if (obj.IsNullOrEmpty()) throw new InternalException(string.Format("ObjectId not found: {0}", id));
        await Delete(obj, userId);
    }

    public async Task Delete(T obj, string? userId = null)
    {
        // This is a soft delete: the row stays, and Save bumps its version and modified stamps.
        obj.IsDeleted = true;
        await Save(obj, userId);
    }

    public async Task RemoveById(string id)
    {
        var obj = await FindById(id);
        if (obj.IsNullOrEmpty()) throw new InternalException(string.Format("ObjectId not found: {0}", id));
        // This is a hard delete, and it is written only on Commit.
        table.Remove(obj);
    }

    public async Task Commit()
    {
        await _context.SaveChangesAsync();
    }

    public async Task<bool> Any(Expression<Func<T, bool>>? expression = null)
    {
        return await table.AnyAsync(expression ?? (x => true));
    }

    public async Task<int> Count(Expression<Func<T, bool>>? expression = null)
    {
        return await table.CountAsync(expression ?? (x => true));
    }

    public async Task<List<T>> FindAll(Expression<Func<T, bool>>? expression = null)
    {
        return await table.Where(expression ?? (x => true)).ToListAsync();
    }

    public async Task<T?> FindById(string id)
    {
        return await table.FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<T?> FindOne(Expression<Func<T, bool>>? expression = null)
    {
        return await table.FirstOrDefaultAsync(expression ?? (x => true));
    }
}
