using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Briraria.Platform.Search.Indexer.Services.Components.Metadata;
using Briraria.Platform.Storage;
using Newtonsoft.Json.Linq;

namespace Briraria.Platform.Search.Indexer.Services.Extensions;

public static class ExpressionHelper
{
    public static ParameterExpression GetExpressionParameter(this Type type) => Expression.Parameter(type, "e");

    /// <summary>
    /// entity => new dynamicType { plain fields, embedded entities as nested objects }; stored files
    /// and computed values are left to their loaders. With nullSafeEmbedded a missing embedded
    /// object stays null.
    /// </summary>
    public static LambdaExpression GetDynamicTypeSelectExpression(this SourceMetadata metadata,
        SourceMetadata.Entity entity, Type dynamicType, Type entityType, ParameterExpression parameter, bool nullSafeEmbedded = false) =>
        Expression.Lambda(GetMemberInit(metadata, entity, dynamicType, parameter, nullSafeEmbedded), parameter);

    private static Expression GetMemberInit(SourceMetadata metadata, SourceMetadata.Entity entity, Type dynamicType, Expression source, bool nullSafeEmbedded)
    {
        var bindings = new List<MemberBinding>();
        foreach (var field in dynamicType.GetFields())
        {
            var property = entity.Properties.Single(p => p.Name == field.Name);
            var value = Expression.PropertyOrField(source, property.Name);
            if (property.Type == SourceMetadata.PropertyType.Default)
            {
                bindings.Add(Expression.Bind(field, value));
            }
            else if (property.Type == SourceMetadata.PropertyType.EmbeddedEntity)
            {
                var childEntity = metadata.Entities.Single(e => e.Name == property.EntityParams.Name);
                if (field.FieldType.IsArray)
                {
                    var childType = field.FieldType.GetElementType()!;
                    var childParameter = value.Type.GetArrayElementType().GetExpressionParameter();
                    var childSelector = Expression.Lambda(GetMemberInit(metadata, childEntity, childType, childParameter, nullSafeEmbedded), childParameter);
                    var select = Expression.Call(typeof(Enumerable), nameof(Enumerable.Select), [childParameter.Type, childType], value, childSelector);
                    bindings.Add(Expression.Bind(field, Expression.Call(typeof(Enumerable), nameof(Enumerable.ToArray), [childType], select)));
                }
                else
                {
                    var child = GetMemberInit(metadata, childEntity, field.FieldType, value, nullSafeEmbedded);
                    bindings.Add(Expression.Bind(field, nullSafeEmbedded
                        ? Expression.Condition(Expression.Equal(value, Expression.Constant(null, value.Type)), Expression.Constant(null, field.FieldType), child)
                        : child));
                }
            }
        }

        return Expression.MemberInit(Expression.New(dynamicType), bindings);
    }

    /// <summary>
    /// ORs, per id, the AND of its key equalities. An id is a plain value or a string (one key), a
    /// JObject, a JsonElement, an ExpandoObject or an object with key members; stringIds[i] joins
    /// the key values of ids[i] with ';' as CrawlerHelper.GetStringId does for the record.
    /// </summary>
    public static (Expression expression, string[] stringIds) GetWhereIdExpression(Type entityType, object[] ids,
        SourceMetadata.Property[] keys, ParameterExpression parameter, IDbContext dbContext)
    {
        Expression expression = null;
        var stringIds = new string[ids.Length];
        for (var i = 0; i < ids.Length; i++)
        {
            Expression idExpression = null;
            var values = new object[keys.Length];
            for (var k = 0; k < keys.Length; k++)
            {
                var member = Expression.PropertyOrField(parameter, keys[k].Name);
                var constant = GetConvertedConstant(GetKeyValue(ids[i], keys[k].GetName), member.Type);
                values[k] = constant.Value;
                var equal = Expression.Equal(member, constant);
                idExpression = idExpression == null ? equal : Expression.AndAlso(idExpression, equal);
            }

            stringIds[i] = string.Join(';', values);
            expression = expression == null ? idExpression : Expression.OrElse(expression, idExpression);
        }

        return (expression ?? Expression.Constant(false), stringIds);
    }

    private static object GetKeyValue(object id, string keyName) => id switch
    {
        JObject jObject => (jObject.GetValue(keyName, StringComparison.OrdinalIgnoreCase) as JValue)?.Value,
        JsonElement { ValueKind: JsonValueKind.Object } element => element.GetProperty(keyName),
        IDictionary<string, object> dictionary => dictionary[keyName],
        string or ValueType => id,
        _ => id.GetType().GetPropertyOrField(keyName).Item1.GetValue(id)
    };

    /// <summary>
    /// A constant of exactly the given type (a long? member wants a long? constant), the value
    /// converted to it.
    /// </summary>
    public static ConstantExpression GetConvertedConstant(this object value, Type type)
    {
        var targetType = Nullable.GetUnderlyingType(type) ?? type;
        if (value is JsonElement element)
        {
            value = element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }

        var converted = value == null || targetType.IsInstanceOfType(value) ? value
            : value is string text ? TypeDescriptor.GetConverter(targetType).ConvertFromInvariantString(text)
            : Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
        return Expression.Constant(converted, type);
    }
}
