/*
 * Tests of QueryHelper's predicate joins, sorting by property name and property lookups, and of
 * QueryFilterHelper's combined global query filters.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using ZALTEREL.Internal.Common.Consts;
using ZALTEREL.Internal.Common.Helpers.EFHelpers;
using ZALTEREL.Internal.Common.Helpers.ExpressionHelpers;

namespace ZALTEREL.Internal.Common.Tests.Helpers;

/// <summary>
/// Runs the expression helpers on three in-memory people through AsQueryable, so each built tree
/// executes as LINQ-to-objects, and compiles the combined EF Core query filter to apply it the same
/// way. The people are out of name order and have mixed ages and flags, so every sort and filter
/// gives a distinct result.
/// </summary>
public class QueryHelperTests
{
    public class Person
    {
        public int Age { get; set; }
        public bool Active { get; set; }
        public string Name { get; set; } = null!;
        public int Field;
    }

    private static readonly Person[] People =
    {
        new() { Name = "b", Age = 30, Active = false },
        new() { Name = "c", Age = 10, Active = true },
        new() { Name = "a", Age = 20, Active = true }
    };

    [Fact]
    public void AndAlsoAndOrElseJoinTwoPredicates()
    {
        Expression<Func<Person, bool>> adult = x => x.Age > 18;
        Expression<Func<Person, bool>> active = y => y.Active;

        // The two lambdas use different parameters, so the join must put both bodies on one
        // parameter. Only "a" (20, active) passes both tests, since "b" is inactive and "c" is 10.
        Assert.Equal(new[] { "a" }, People.AsQueryable().Where(adult.AndAlso(active)).Select(x => x.Name));
        Assert.Equal(3, People.AsQueryable().Count(adult.OrElse(active)));
        // A null right side gives back the left expression itself.
        Assert.Same(adult, adult.AndAlso(null!));
    }

    [Fact]
    public void OrderByPropertySortsByNameInEitherOrder()
    {
        var query = People.AsQueryable();

        Assert.Equal("abc", string.Concat(query.OrderByProperty("name", BaseConst.SortOrderFilter.ascend).Select(x => x.Name)));
        Assert.Equal("bac", string.Concat(query.OrderByProperty("Age", BaseConst.SortOrderFilter.descend).Select(x => x.Name)));
        // An unknown name leaves the input order b, c, a unchanged instead of throwing.
        Assert.Equal("bca", string.Concat(query.OrderByProperty("Unknown", BaseConst.SortOrderFilter.ascend).Select(x => x.Name)));
    }

    [Fact]
    public void PropertyLookupsAnswer()
    {
        Assert.True(People.AsQueryable().PropertyExists("AGE"));
        Assert.False(People.AsQueryable().PropertyExists("Height"));
        Assert.Equal("Name", QueryHelper.GetPropertyName((Person x) => x.Name));
        Assert.Equal(typeof(int), QueryHelper.GetPropertyInfo((Person x) => x.Age).PropertyType);
        // Only a plain property access is accepted: the method call here and the field below both
        // throw.
        Assert.Throws<ArgumentException>(() => QueryHelper.GetPropertyInfo((Person x) => x.Name.ToUpper()));
        Assert.Throws<ArgumentException>(() => QueryHelper.GetPropertyInfo((Person x) => x.Field));
    }

    [Fact]
    public void TwoQueryFiltersOnOneEntityBothApply()
    {
        var modelBuilder = new ModelBuilder();
        var entity = modelBuilder.Entity<Person>();
        entity.AddQueryFilter(x => x.Active);
        // Either filter alone would keep two people, so a result of only "a" shows the second call
        // is combined with the first rather than replacing it.
        entity.AddQueryFilter(p => p.Age > 18);

        var filter = (Expression<Func<Person, bool>>)entity.Metadata.GetQueryFilter()!;

        Assert.Equal(new[] { "a" }, People.Where(filter.Compile()).Select(x => x.Name));
    }
}
