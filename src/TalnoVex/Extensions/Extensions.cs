/*
 * Finds a model's real type by stepping past Castle proxy subclasses. Null input, or a type
 * without a namespace, gives null.
 */
namespace TalnoVex.Extensions;

internal static class Extensions
{
    public static Type? GetTypeNotProxy(this object? model)
    {
        var type = model?.GetType();
        if (type?.Namespace == null)
        {
            return null;
        }

        if (!type.Namespace.StartsWith("Castle.Proxies"))
        {
            return type;
        }

        return type.BaseType;
    }
}
