// Stand-in for the Cyvatra Extensions library, which no registry serves: the helpers the
// background tasks call.
namespace Cyvatra.Libraries.CSharp.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// The type's name with its generic arguments, e.g. Service&lt;MyTask&gt;.
    /// </summary>
    public static string GetTag(this Type type)
    {
        if (!type.IsGenericType)
            return type.Name;

        var name = type.Name[..type.Name.IndexOf('`')];
        return $"{name}<{string.Join(", ", type.GetGenericArguments().Select(GetTag))}>";
    }
}

public static class LinqExtensions
{
    public static bool IsNullOrEmpty<T>(this IEnumerable<T>? source) => source is null || !source.Any();
}
