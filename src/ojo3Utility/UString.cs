using System.Collections.Generic;

namespace ojo3Utility.Common
{
    /// <summary>文字列操作</summary>
    public static class UString
    {
        /// <summary>要素を区切り文字で連結する</summary>
        public static string Combine<T>(IEnumerable<T> items, string separator = "") => string.Join(separator, items);
    }
}
