/*
 * A private ExpressionVisitor walks the whole expression tree; the public extension feeds it the
 * query's expression and hands the result back to the same provider, so the rewritten query stays
 * bound to its original source.
 */
using System.Linq.Expressions;

namespace Briraria.Platform.Search.Indexer.Services.Extensions;

public static class QueryableExtensions
{
    /// <summary>
    /// The same query from the same provider with each Any(source, predicate) rewritten as
    /// Any(Where(source, predicate)).
    /// </summary>
    public static IQueryable<object> ConvertBinaryAnyToUnary(this IQueryable<object> query) =>
        (IQueryable<object>)query.Provider.CreateQuery(new BinaryAnyToUnaryVisitor().Visit(query.Expression));

    private class BinaryAnyToUnaryVisitor : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var declaringType = node.Method.DeclaringType;
            // Any with one argument, other overloads and same-named methods on other types are
            // kept, but their child nodes are still visited.
            if (node.Method.Name != nameof(Enumerable.Any) || node.Arguments.Count != 2 ||
                (declaringType != typeof(Enumerable) && declaringType != typeof(Queryable)))
            {
                return base.VisitMethodCall(node);
            }

            var elementType = node.Method.GetGenericArguments();
            // Both arguments are visited first so nested Any calls are rewritten too; the original
            // type arguments are reused, e.g. OrderLine in o.Lines.Any(l => l.Quantity > 5).
            var where = Expression.Call(declaringType, nameof(Enumerable.Where), elementType, Visit(node.Arguments[0]), Visit(node.Arguments[1]));
            return Expression.Call(declaringType, nameof(Enumerable.Any), elementType, where);
        }
    }
}
