/*
 * Percent-encodes and decodes with Uri's data-string rules. null is treated as empty.
 */
using System;

namespace ojo3Utility.Net
{
    /// <summary>URL エンコード</summary>
    public static class UWeb
    {
        public static string UrlEncode(string text) => Uri.EscapeDataString(text ?? string.Empty);

        public static string UrlDecode(this string text) => Uri.UnescapeDataString(text ?? string.Empty);
    }
}
