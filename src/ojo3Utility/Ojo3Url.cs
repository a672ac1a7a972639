/*
 * Splits a URL or request path into a path, its segments and a decoded query dictionary, dropping
 * any scheme and host. Only the first '?' separates the path from the query.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ojo3Utility.Net
{
    /// <summary>URL をパスとクエリに分ける</summary>
    public class Ojo3Url
    {
        /// <summary>与えられた文字列</summary>
        public string Original { get; }
        /// <summary>クエリを除いたパス</summary>
        public string Path { get; }
        /// <summary>パスの空でない区切り</summary>
        public List<string> Pathes { get; }
        /// <summary>'?' の後ろ</summary>
        public string Query { get; }
        /// <summary>クエリの key=value (デコード済み)</summary>
        public Dictionary<string, string> Queries { get; } = new Dictionary<string, string>();

        public Ojo3Url(string url)
        {
            // null becomes empty, which gives an empty Path, no segments and no queries.
            Original = url ?? string.Empty;

            var q = Original.IndexOf('?');
            var path = q < 0 ? Original : Original.Substring(0, q);
            Query = q < 0 ? string.Empty : Original.Substring(q + 1);

            // スキームとホストを除く
            var s = path.IndexOf("://", StringComparison.Ordinal);
            if (s >= 0)
            {
                var p = path.IndexOf('/', s + 3);
                path = p < 0 ? "/" : path.Substring(p);
            }
            Path = path;
            // Empty pieces from leading, trailing or doubled slashes are dropped, so "/a//b/"
            // gives [a, b].
            Pathes = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // A pair without '=' gets an empty value, and a repeated key keeps its last value.
            // Keys and values are decoded after splitting, so an encoded & or = stays part of the
            // text. Decoding leaves '+' as it is.
            foreach (var pair in Query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                if (i < 0) Queries[pair.UrlDecode()] = string.Empty;
                else Queries[pair.Substring(0, i).UrlDecode()] = pair.Substring(i + 1).UrlDecode();
            }
        }

        /// <summary>
        /// Returns a copy, so changes made by the caller do not reach Queries.
        /// </summary>
        public Dictionary<string, string> ParseArgs() => new Dictionary<string, string>(Queries);
    }
}
