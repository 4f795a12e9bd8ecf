using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace GalraVik.Common
{
    public static class Extensions
    {
        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }

        /// <summary>
        /// A random element, or the default value when there is none.
        /// </summary>
        public static T Random<T>(this IEnumerable<T> items)
        {
            var list = items.ToList();

            return list.Count == 0 ? default(T) : list[UnityEngine.Random.Range(0, list.Count)];
        }

        public static string TrimWhiteSpace(this string text)
        {
            return text.Trim();
        }

        /// <summary>
        /// A reversible encoding of the save's version file. Derypt undoes it.
        /// </summary>
        public static string Crypt(this string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static string Derypt(this string text)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }
    }

    public static class Ran<T>
    {
        /// <summary>
        /// One roll against the chances in turn: at most one item, or the default value.
        /// </summary>
        public static T Choose(T[] items, float[] chances)
        {
            var roll = UnityEngine.Random.value;

            for (var i = 0; i < items.Length; i++)
            {
                if (roll < chances[i])
                {
                    return items[i];
                }

                roll -= chances[i];
            }

            return default(T);
        }
    }

    [Serializable]
    public struct SerializableVector3
    {
        public float x, y, z;

        public SerializableVector3(Vector3 vector)
        {
            x = vector.x;
            y = vector.y;
            z = vector.z;
        }
    }
}
