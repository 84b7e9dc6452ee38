/*
 * The example's database: snake-case plural table names and snake-case columns, as the library's
 * lock SQL expects, and soft-deleted rows filtered out.
 */
using Example.Entities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Serialization;
using ZALTEREL.Internal.Common.Helpers.ConvertHelpers;
using ZALTEREL.Internal.Common.Helpers.EFHelpers;

namespace Example.Data;

public class ExampleDbContext : DbContext
{
    public ExampleDbContext(DbContextOptions<ExampleDbContext> options) : base(options)
    {
    }

    public DbSet<Product> Products { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Product>().AddQueryFilter(x => !x.IsDeleted);

        var snakeCase = new SnakeCaseNamingStrategy();
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            entity.SetTableName(entity.ClrType.Name.ConvertCamelCaseToSnakeCasePlural());
            foreach (var property in entity.GetProperties())
            {
                property.SetColumnName(snakeCase.GetPropertyName(property.Name, false));
                // The repository stamps local times, which timestamptz columns refuse.
                if (property.ClrType == typeof(DateTime)) property.SetColumnType("timestamp without time zone");
            }
        }
    }
}
