/*
 * Builds a GraphQL selection set from a type's fields. Each public instance field and each
 * non-public one marked JsonProperty becomes its serialized name, followed by a braced
 * sub-selection when its type, or the element type of a sequence, has public instance fields.
 */
using System;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using Newtonsoft.Json;

namespace ValvaTec.Communication.Extensions
{
    internal static class GraphQlExtensions
    {
        /// <summary>
        /// Creates a GraphQL fragment from the provided type.
        /// </summary>
        /// <param name="type">The <see cref="IReflect"/> object containing the desired type.</param>
        /// <returns>The GraphQL fragment.</returns>
        [NotNull]
        public static string GetGraphQlFragment([NotNull] this IReflect type)
        {
            return string.Join(" ", type.GetFields(BindingFlags.Instance | BindingFlags.Public)
                .Concat(type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(info => info.GetCustomAttribute<JsonPropertyAttribute>() != null))
                .Select(info => info.GetSerializedName() + info.FieldType.GetNestedGraphQlFragment()));
        }

        [NotNull]
        public static string GetSerializedName([NotNull] this FieldInfo info)
        {
            // E.g. a public field Title gives "title", and a JsonProperty field _title with no
            // name set gives "title".
            return info.GetCustomAttribute<JsonPropertyAttribute>()?.PropertyName ?? (info.IsPublic ? info.Name.ToCamelCase() : info.Name.TrimStart('_'));
        }

        [NotNull]
        public static string GetNestedGraphQlFragment([NotNull] this Type type)
        {
            // A string yields char here, which has no public instance fields, so string fields get
            // no braces.
            type = type.GetInterfaces().Append(type).Where(interfaceType => interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>)).Select(interfaceType => interfaceType.GenericTypeArguments[0]).FirstOrDefault() ?? type;
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public).Length > 0 ? "{" + type.GetGraphQlFragment() + "}" : string.Empty;
        }
    }
}
