/*
 * LINQ-style helpers for sequences: template filling per item, ordering by two keys, finding other
 * items that share a property value by reflection, shuffling, batching into fixed-size lists, and
 * comparing a property value as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ojo3Utility.Common;

namespace ojo3Utility.Collections
{
    /// <summary>コレクションの拡張</summary>
    public static class CollectionExtensions
    {
        /// <summary>要素ごとにテンプレートの $プロパティ名 を置き換える</summary>
        public static IEnumerable<string> ReplaceProperties<T>(this IEnumerable<T> items, string template) =>
            items.Select(i => i.ReplaceProperty(template));

        /// <summary>
        /// Sorts by key1 and breaks ties with key2. Both LINQ sorts are stable, so items equal on
        /// both keys keep their source order.
        /// </summary>
        public static IOrderedEnumerable<T> OrderByThenBy<T, TKey1, TKey2>(this IEnumerable<T> items, Func<T, TKey1> key1, Func<T, TKey2> key2) =>
            items.OrderBy(key1).ThenBy(key2);

        /// <summary>指定プロパティの値が item と同じ、ほかの要素</summary>
        public static IEnumerable<T> GetRelationItem<T>(this IEnumerable<T> items, T item, string propertyName)
        {
            // propertyName must name a public instance property of T. Otherwise prop is null and
            // the next line throws.
            var prop = typeof(T).GetProperty(propertyName);
            var value = prop.GetValue(item);
            // The item is excluded by reference, so an equal but separate copy of it is still
            // returned. object.Equals also counts two nulls as a match.
            return items.Where(i => !ReferenceEquals(i, item) && object.Equals(prop.GetValue(i), value));
        }

        /// <summary>ランダムな順に並べ替える</summary>
        public static IEnumerable<T> GetRandom<T>(this IEnumerable<T> items) => items.OrderBy(_ => Guid.NewGuid());

        /// <summary>size 件ずつに分ける</summary>
        public static IEnumerable<List<T>> Chunk<T>(this IEnumerable<T> items, int size)
        {
            // With size 3 and five items this yields [1,2,3], then [4,5]. A new list is started
            // after each yield, so the caller may keep earlier chunks. With size 0, each item
            // becomes its own chunk.
            var chunk = new List<T>(size);
            foreach (var item in items)
            {
                chunk.Add(item);
                if (chunk.Count < size) continue;
                yield return chunk;
                chunk = new List<T>(size);
            }
            // The leftover items form a shorter last chunk. An empty source yields nothing.
            if (chunk.Count > 0) yield return chunk;
        }

        /// <summary>obj のプロパティ値が文字列として value と等しいか</summary>
        public static bool Equals(this PropertyInfo prop, object obj, string value) => $"{prop.GetValue(obj)}" == value;
    }
}
