// Stand-in for Z.EntityFramework.Plus (with its Z.Expressions dynamic LINQ), which the package
// registry does not serve: the SetDynamic / OrderByDescendingDynamic / SelectDynamic calls that
// the database health check makes, written over EF Core and System.Linq.Dynamic.Core.
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Z.EntityFramework.Plus;

public static class DynamicQueryExtensions
{
    /// <summary>
    /// The DbSet of the model's entity named <paramref name="name"/>: its class name, entity name
    /// or table name, in any casing.
    /// </summary>
    public static IQueryable SetDynamic(this DbContext dbContext, string name)
    {
        var entityType = dbContext.Model.GetEntityTypes().FirstOrDefault(e =>
                             string.Equals(e.ClrType.Name, name, StringComparison.OrdinalIgnoreCase)
                             || string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)
                             || string.Equals(e.GetTableName(), name, StringComparison.OrdinalIgnoreCase))
                         ?? throw new InvalidOperationException($"The model has no entity or table named '{name}'.");
        var setMethod = typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes)!.MakeGenericMethod(entityType.ClrType);
        return (IQueryable)setMethod.Invoke(dbContext, null);
    }

    /// <summary>
    /// Orders descending by the expression text that <paramref name="keySelector"/> returns, e.g.
    /// x => "x.UPDATE_DATE" (the text names the lambda's parameter).
    /// </summary>
    public static IQueryable OrderByDescendingDynamic(this IQueryable source, Expression<Func<object, string>> keySelector)
    {
        var lambda = ParseLambda(source, keySelector, null);
        return source.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.OrderByDescending),
            [source.ElementType, lambda.ReturnType], source.Expression, Expression.Quote(lambda)));
    }

    /// <summary>
    /// Projects each element with the expression text that <paramref name="selector"/> returns,
    /// e.g. y => "y.VERSION_NO".
    /// </summary>
    public static IQueryable<object> SelectDynamic(this IQueryable source, Expression<Func<object, string>> selector)
    {
        var lambda = ParseLambda(source, selector, typeof(object));
        return (IQueryable<object>)source.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.Select),
            [source.ElementType, typeof(object)], source.Expression, Expression.Quote(lambda)));
    }

    private static LambdaExpression ParseLambda(IQueryable source, Expression<Func<object, string>> textSelector, Type resultType)
    {
        var parameter = Expression.Parameter(source.ElementType, textSelector.Parameters[0].Name);
        var text = textSelector.Compile()(null);
        return DynamicExpressionParser.ParseLambda([parameter], resultType, text);
    }
}
