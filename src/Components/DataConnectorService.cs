using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// Reads the storage's records through its EF Core context; an entity's NameInSource is the name
/// of its set on the context.
/// </summary>
public class DataConnectorService : IDataConnectorService
{
    private readonly DbContext _dbContext;

    public DataConnectorService(DbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public Type GetContextType(string nameInSource) => GetSet(nameInSource).PropertyType.GetGenericArguments()[0];

    public IQueryable<object> GetObjectsQuery(string nameInSource, Expression where, Expression select = null, ParameterExpression processParameter = null, Type type = null)
    {
        var query = (IQueryable)GetSet(nameInSource).GetValue(_dbContext)!;
        var entityType = query.ElementType;
        if (where != null)
        {
            var predicate = where as LambdaExpression ?? Expression.Lambda(where, processParameter);
            query = query.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.Where), [entityType], query.Expression, Expression.Quote(predicate)));
        }

        if (select != null)
        {
            var selector = select as LambdaExpression ?? Expression.Lambda(select, processParameter);
            query = query.Provider.CreateQuery(Expression.Call(typeof(Queryable), nameof(Queryable.Select),
                [entityType, type ?? selector.ReturnType], query.Expression, Expression.Quote(selector)));
        }

        return (IQueryable<object>)query;
    }

    private PropertyInfo GetSet(string nameInSource) =>
        _dbContext.GetType().GetProperty(nameInSource)
        ?? throw new NotSupportedException($"Набор {nameInSource} не найден в контексте хранилища");

    public async Task FillCustomAsync(object obj, string nameInSource, Expression filter, ParameterExpression parameter, CancellationToken cancellationToken)
    {
        var record = await GetObjectsQuery(nameInSource, filter, null, parameter).AsNoTracking().FirstOrDefaultAsync(cancellationToken)
                     ?? throw new InvalidOperationException($"Запись {nameInSource} не найдена");
        var model = _dbContext.Model.FindEntityType(record.GetType())!;
        foreach (var field in obj.GetType().GetFields())
        {
            // Only values the storage does not keep: neither a column nor a navigation.
            var property = record.GetType().GetProperty(field.Name);
            if (property != null && model.FindProperty(field.Name) == null && model.FindNavigation(field.Name) == null)
            {
                field.SetValue(obj, property.GetValue(record));
            }
        }
    }
}
