/*
 * Reflection helpers over public properties: a shallow copy into a new T, reading [Description]
 * text, and filling $Name placeholders in a template. Settings, Reflect and CollectionExtensions
 * build on them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace ojo3Utility.Common
{
    /// <summary>object と string の拡張</summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// A plain cast, so a value of the wrong type throws InvalidCastException.
        /// </summary>
        public static T ToObject<T>(this object obj) => (T)obj;

        /// <summary>公開プロパティを写した複製</summary>
        public static T Clone<T>(this object obj) where T : new()
        {
            // The copy is shallow, so values of reference types are shared with obj. The
            // properties are read from T, so obj must have them too.
            var clone = new T();
            foreach (var p in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
                p.SetValue(clone, p.GetValue(obj));
            return clone;
        }

        public static IEnumerable<PropertyInfo> GetProperties(this object obj, BindingFlags bindingFlags) => obj.GetType().GetProperties(bindingFlags);

        /// <summary>[Description] の文字列 (無ければ null)</summary>
        public static string GetPropDescription(this PropertyInfo prop) => prop.GetCustomAttribute<DescriptionAttribute>()?.Description;

        /// <summary>$プロパティ名 をその値に置き換える (長い名前から)</summary>
        public static string ReplaceProperty(this object obj, string template)
        {
            // Longer names are replaced first. With properties Tag and TagList, "$TagList" must be
            // handled before "$Tag", or it would become Tag's value followed by "List". A null
            // value becomes an empty string.
            foreach (var p in obj.GetType().GetProperties().OrderByDescending(p => p.Name.Length))
                template = template.Replace("$" + p.Name, $"{p.GetValue(obj)}");
            return template;
        }

        /// <summary>'/' を '\' にする</summary>
        public static string Backslash(this string path) => path?.Replace('/', '\\');
    }
}
