/*
 * Wraps an EF Core DbContext with one current transaction, together with helpers that save changes
 * and take locks. CreateTransaction must run before Commit, Rollback or DisposeTransaction,
 * because _transaction starts as null. The lock helpers send PostgreSQL lock statements as raw SQL
 * on the context's connection, so the locks last until the current transaction ends.
 */
using ZALTEREL.Internal.Common.Helpers.ValidateHelpers;
using ZALTEREL.Internal.Common.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace ZALTEREL.Internal.Common.UnitOfWorks;

public class UnitOfWork<TContext> : IUnitOfWork<TContext> where TContext : DbContext    
{
    /// <summary>
    /// Lets DisposeTransaction dispose the current transaction at most once; each CreateTransaction
    /// resets it to false.
    /// </summary>
    private bool _isDisposed;
    private IDbContextTransaction _transaction = default!;
    private TContext _context;

    public UnitOfWork(TContext context)
    {
        _context = context;
    }

    public IDbContextTransaction Transaction => _transaction;
    public TContext Context => _context;
    
    public async Task Commit()
    {
        await _transaction.CommitAsync();
    }

    public async Task CreateTransaction()
    {
        _transaction = await _context.Database.BeginTransactionAsync();
        _isDisposed = false;
    }

    public async Task CreateTransaction(System.Data.IsolationLevel isolationLevel)
    {
        _transaction = await _context.Database.BeginTransactionAsync(isolationLevel);
        _isDisposed = false;
    }

    /// <summary>
    /// Replaces the wrapped context, so later Save calls and lock helpers use the new context.
    /// </summary>
    public async Task CreateTransaction(TContext context)
    {
        _context = context;
        _transaction = await _context.Database.BeginTransactionAsync();
        _isDisposed = false;
    }

    public async Task DisposeTransaction()
    {
        if (_isDisposed is false)
        {
            await _transaction.DisposeAsync();
        }
        _isDisposed = true;
    }

    public async Task EntityLock<T>() where T : BaseEntity
    {
        // FindEntityType throws when T is not mapped in this context's model.
        var tableName = _context.Model.FindEntityType(typeof(T))!.GetTableName();
        await _context.Database.ExecuteSqlRawAsync($"LOCK TABLE {tableName} IN ACCESS EXCLUSIVE MODE");
    }

    public async Task RowLock<T>(string whereCond) where T : BaseEntity
    {
        var tableName = _context.Model.FindEntityType(typeof(T))!.GetTableName();
        // whereCond is placed after WHERE as given; for example, "status = 'open'" locks every
        // matching row.
        await _context.Database.ExecuteSqlRawAsync($"SELECT * FROM {tableName} WHERE {whereCond} FOR NO KEY UPDATE");
    }

    public async Task RowLockById<T>(string id) where T : BaseEntity
    {
        // An id that fails validation returns without locking anything and without an error.
        if (ValidateHelper.IsValidId(id) is false) return;
        
        var tableName = _context.Model.FindEntityType(typeof(T))!.GetTableName();
        await _context.Database.ExecuteSqlRawAsync($"SELECT * FROM {tableName} WHERE id = '{id}' FOR NO KEY UPDATE");
    }

    public async Task Rollback()
    {
        // Rolls back and disposes in one step, so the transaction cannot be used afterwards.
        await _transaction.RollbackAsync(); 
        await _transaction.DisposeAsync();   
    }

    public async Task Save()
    {
        // Inside an open transaction the changes become permanent only when Commit runs.
        await _context.SaveChangesAsync();
    }
}
