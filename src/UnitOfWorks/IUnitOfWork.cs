/*
 * Declares a unit-of-work contract over an Entity Framework Core DbContext, with members to open a
 * transaction, lock an entity's table or rows, and save, commit, roll back or dispose that
 * transaction.
 */
using System.Data;
using ZALTEREL.Internal.Common.Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace ZALTEREL.Internal.Common.UnitOfWorks
{
    public interface IUnitOfWork<TContext> where TContext : DbContext
    {
        TContext Context { get; }
        IDbContextTransaction Transaction { get; }
        Task CreateTransaction();
        Task CreateTransaction(TContext context);
        Task CreateTransaction(IsolationLevel isolationLevel);
        /// <summary>
        /// The BaseEntity constraint limits table and row locks to entity types derived from it.
        /// </summary>
        Task EntityLock<T>() where T : BaseEntity;
        Task RowLock<T>(string whereCond) where T : BaseEntity;
        Task RowLockById<T>(string id) where T : BaseEntity;
        Task Commit();
        Task Rollback();
        Task Save();
        Task DisposeTransaction();
    }
}
