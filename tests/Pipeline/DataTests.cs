/*
 * Tests of the repository and the unit of work on the example's PostgreSQL database, resolved as
 * the example registers them.
 */
using System.Data;
using Example.Data;
using Example.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ZALTEREL.Internal.Common.Exceptions;
using ZALTEREL.Internal.Common.Reponsitories;
using ZALTEREL.Internal.Common.Tests.Support;
using ZALTEREL.Internal.Common.UnitOfWorks;

namespace ZALTEREL.Internal.Common.Tests.Pipeline;

/// <summary>
/// Tests the repository and the unit of work against the example's PostgreSQL database through the
/// shared ExampleFactory fixture. Each Resolve call opens a new DI scope, so calls see nothing
/// tracked by each other. Stored and Exists read through such a fresh context with query filters
/// off, and Locked probes locks from its own Npgsql connection. Rows written here stay in the
/// database, so assertions use each test's own names or ids, or lower bounds on totals.
/// </summary>
[Collection(nameof(ExampleCollection))]
public class DataTests
{
    private readonly ExampleFactory _factory;

    public DataTests(ExampleFactory factory)
    {
        _factory = factory;
    }

    private (IRepository<Product> Repository, IUnitOfWork<ExampleDbContext> UnitOfWork) Resolve()
    {
        var services = _factory.Services.CreateScope().ServiceProvider;
        return (services.GetRequiredService<IRepository<Product>>(), services.GetRequiredService<IUnitOfWork<ExampleDbContext>>());
    }

    /// <summary>
    /// Query filters are ignored so soft-deleted rows still show, and tracking is off so values
    /// come straight from the database.
    /// </summary>
    private async Task<Product> Stored(string id) =>
        await Resolve().UnitOfWork.Context.Products.IgnoreQueryFilters().AsNoTracking().SingleAsync(x => x.Id == id);

    private async Task<bool> Exists(string id) =>
        await Resolve().UnitOfWork.Context.Products.IgnoreQueryFilters().AnyAsync(x => x.Id == id);

    /// <summary>
    /// Whether another connection is kept from reading the table or from locking the row with this id.
    /// </summary>
    private async Task<bool> Locked(string? id = null)
    {
        await using var connection = new NpgsqlConnection(_factory.Configuration["ConnectionStrings:Default"]);
        await connection.OpenAsync();
        await using var transaction = await connection.BeginTransactionAsync();
        // NOWAIT makes a conflicting lock fail at once with lock_not_available instead of waiting.
        // An ACCESS SHARE table lock conflicts only with ACCESS EXCLUSIVE, so the table probe
        // detects only a full table lock. FOR UPDATE on a row detects any row lock another
        // transaction holds on it.
        var command = new NpgsqlCommand(id == null
            ? "LOCK TABLE products IN ACCESS SHARE MODE NOWAIT"
            : "SELECT id FROM products WHERE id = @id FOR UPDATE NOWAIT", connection, transaction);
        command.Parameters.AddWithValue("id", id ?? "");
        try
        {
            await command.ExecuteNonQueryAsync();
            // Disposing the uncommitted transaction rolls it back, which releases any lock the
            // probe just took.
            return false;
        }
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.LockNotAvailable)
        {
            return true;
        }
    }

    [Fact]
    public async Task SaveStampsANewEntityAndBumpsAnOldOne()
    {
        var repository = Resolve().Repository;
        // A new entity gets a GUID id, an eight-character entity number, version 1 and the saver
        // as both creator and modifier.
        var product = await repository.Save(new Product { Name = "stamped", Price = 1 }, "creator");
        Assert.True(Guid.TryParse(product.Id, out _));
        Assert.Matches("^[0-9A-Z]{8}$", product.EntityNumber);
        Assert.Equal((1, "creator", "creator"), (product.VersionNumber, product.CreatedBy, product.ModifiedBy));
        // Save alone leaves nothing another context can see; the row appears only after Commit.
        Assert.False(await Exists(product.Id));
        await repository.Commit();

        product.Price = 2;
        // Saving the stored entity again raises the version to 2 and changes only the modifier.
        await repository.Save(product, "editor");
        await repository.Commit();

        var stored = await Stored(product.Id);
        Assert.Equal((2, 2m, "creator", "editor"), (stored.VersionNumber, stored.Price, stored.CreatedBy, stored.ModifiedBy));
    }

    [Fact]
    public async Task DeleteIsSoftAndRemoveIsHardOnCommit()
    {
        var repository = Resolve().Repository;
        var deleted = await repository.Save(new Product { Name = "deleted" }, "creator");
        var removed = await repository.Save(new Product { Name = "removed" }, "creator");
        await repository.Commit();

        await repository.DeleteById(deleted.Id, "deleter");
        // DeleteById marks the row as deleted, and RemoveById schedules a real delete. Neither
        // reaches the database before Commit.
        await repository.RemoveById(removed.Id);
        Assert.True(await Exists(removed.Id));
        await repository.Commit();

        // The repository's reads hide soft-deleted rows. The unfiltered read still shows the flag,
        // the bumped version and the deleter.
        Assert.Null(await Resolve().Repository.FindById(deleted.Id));
        var stored = await Stored(deleted.Id);
        Assert.Equal((true, 2, "deleter"), (stored.IsDeleted, stored.VersionNumber, stored.ModifiedBy));
        Assert.False(await Exists(removed.Id));

        var missing = Guid.NewGuid().ToString();
        // A missing id makes both deletes throw InternalException, and the message names the id.
        Assert.Equal($"ObjectId not found: {missing}", (await Assert.ThrowsAsync<InternalException>(() => repository.DeleteById(missing))).Message);
        await Assert.ThrowsAsync<InternalException>(() => repository.RemoveById(missing));
    }

    [Fact]
    public async Task TheReadsFindWhatTheyAskFor()
    {
        var repository = Resolve().Repository;
        // A unique prefix keeps rows from other tests out of these counts.
        var prefix = Guid.NewGuid().ToString();
        foreach (var price in new[] { 1m, 2m, 3m }) await repository.Save(new Product { Name = $"{prefix}-{price}", Price = price }, "u");
        await repository.Commit();

        // A fresh scope means the reads below see the committed rows, not entities tracked by the
        // saving context.
        repository = Resolve().Repository;
        Assert.Equal(3, repository.Find(x => x.Name.StartsWith(prefix)).Count());
        Assert.Equal(2, (await repository.FindAll(x => x.Name.StartsWith(prefix) && x.Price > 1)).Count);
        var third = await repository.FindOne(x => x.Name == $"{prefix}-3");
        Assert.Equal(3m, third!.Price);
        Assert.Equal(third.Name, (await repository.FindById(third.Id))!.Name);
        Assert.Equal(3, await repository.Count(x => x.Name.StartsWith(prefix)));
        Assert.True(await repository.Any(x => x.Name == $"{prefix}-2"));
        Assert.False(await repository.Any(x => x.Name == prefix));
        Assert.True(await repository.Count() >= 3);
    }

    [Fact]
    public async Task TheUnitOfWorkCommitsAndRollsBack()
    {
        var (repository, unitOfWork) = Resolve();
        await unitOfWork.CreateTransaction();
        var kept = await repository.Save(new Product { Name = "kept" }, "u");
        await unitOfWork.Save();
        // Save flushed the insert inside the open transaction. Exists uses another scope, so it
        // cannot see the row until Commit.
        Assert.False(await Exists(kept.Id));
        await unitOfWork.Commit();
        await unitOfWork.DisposeTransaction();
        Assert.True(await Exists(kept.Id));

        (repository, unitOfWork) = Resolve();
        await unitOfWork.CreateTransaction(IsolationLevel.Serializable);
        // The requested isolation level reaches the underlying database transaction.
        Assert.Equal(IsolationLevel.Serializable, unitOfWork.Transaction.GetDbTransaction().IsolationLevel);
        var dropped = await repository.Save(new Product { Name = "dropped" }, "u");
        await unitOfWork.Save();
        // Rolling back discards the insert that Save had already flushed.
        await unitOfWork.Rollback();
        Assert.False(await Exists(dropped.Id));
    }

    [Fact]
    public async Task LocksHoldUntilTheTransactionEnds()
    {
        var (repository, unitOfWork) = Resolve();
        var first = await repository.Save(new Product { Name = "first" }, "u");
        var second = await repository.Save(new Product { Name = "second" }, "u");
        var third = await repository.Save(new Product { Name = "third" }, "u");
        // The rows are committed first so the lock statements have stored rows to find.
        await repository.Commit();

        await unitOfWork.CreateTransaction();
        await repository.RowLockById(first.Id);
        await repository.RowLock($"name = 'second' AND id = '{second.Id}'");
        await unitOfWork.RowLockById<Product>(third.Id);
        // An id that matches no row locks nothing and does not throw.
        await unitOfWork.RowLockById<Product>("not-an-id");
        Assert.True(await Locked(first.Id));
        Assert.True(await Locked(second.Id));
        Assert.True(await Locked(third.Id));
        // Row locks do not take the table lock, so the table stays open to readers.
        Assert.False(await Locked());
        await unitOfWork.Rollback();
        Assert.False(await Locked(first.Id));

        await unitOfWork.CreateTransaction();
        // This table lock blocks even the access-share probe, so it conflicts with plain reads.
        await repository.LockEntity();
        Assert.True(await Locked());
        await unitOfWork.Rollback();

        await unitOfWork.CreateTransaction();
        await unitOfWork.EntityLock<Product>();
        await unitOfWork.RowLock<Product>($"id = '{first.Id}'");
        Assert.True(await Locked());
        await unitOfWork.Commit();
        Assert.False(await Locked());
    }
}
