/*
 * Reflection helpers that test whether a type is a sequence or a non-generic collection and find
 * the element type of arrays and generic sequences.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace GalraVik.CloudMeadow.Serialization
{
    public static class TypeSystem
    {
        public static bool IsEnumerableType(Type type)
        {
            return typeof(IEnumerable).IsAssignableFrom(type);
        }

        public static bool IsCollectionType(Type type)
        {
            // Checks the non-generic ICollection, which some generic collections such as
            // HashSet<T> do not implement.
            return typeof(ICollection).IsAssignableFrom(type);
        }

        /// <summary>
        /// The element type of an array or of an IEnumerable&lt;T&gt;, else object.
        /// </summary>
        public static Type GetElementType(Type type)
        {
            if (type.IsArray)
            {
                return type.GetElementType();
            }

            // The type itself is appended because an interface's GetInterfaces does not list
            // itself; List<int> gives int, string gives char, ArrayList gives object.
            var enumerable = type.GetInterfaces().Append(type)
                                 .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));

            return enumerable == null ? typeof(object) : enumerable.GetGenericArguments()[0];
        }
    }
}
