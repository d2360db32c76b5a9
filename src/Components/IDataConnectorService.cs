using System.Linq.Expressions;

namespace Briraria.Platform.Search.Indexer.Services.Components;

/// <summary>
/// Reads the storage's records as EF Core queries.
/// </summary>
public interface IDataConnectorService
{
    /// <summary>
    /// The CLR type of the entity set nameInSource.
    /// </summary>
    Type GetContextType(string nameInSource);

    /// <summary>
    /// The set filtered by where (null: all) and projected by select into type (null: the entity
    /// objects).
    /// </summary>
    IQueryable<object> GetObjectsQuery(string nameInSource, Expression where, Expression select = null, ParameterExpression processParameter = null, Type type = null);

    /// <summary>
    /// Loads the record that filter selects and sets obj's fields whose values the storage
    /// computes in code.
    /// </summary>
    Task FillCustomAsync(object obj, string nameInSource, Expression filter, ParameterExpression parameter, CancellationToken cancellationToken);
}
