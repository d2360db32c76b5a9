namespace Briraria.Platform.Search.Indexer.Services.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// The property or, failing that, the field of the name; Item1 reads its value with GetValue.
    /// </summary>
    public static (dynamic Member, Type MemberType) GetPropertyOrField(this Type type, string name)
    {
        var property = type.GetProperty(name);
        if (property != null)
        {
            return (property, property.PropertyType);
        }

        var field = type.GetField(name) ?? throw new MissingMemberException(type.FullName, name);
        return (field, field.FieldType);
    }

    /// <summary>
    /// The element type of an array or a generic collection; null for any other type.
    /// </summary>
    public static Type GetArrayElementType(this Type type)
    {
        if (type.IsArray)
        {
            return type.GetElementType();
        }

        return type == typeof(string)
            ? null
            : type.GetInterfaces().Append(type)
                  .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                  ?.GetGenericArguments()[0];
    }
}
