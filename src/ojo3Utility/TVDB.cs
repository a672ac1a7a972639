/*
 * Holds (tag, program name) pairs read from tvdb.txt in the current folder, which RecordItem
 * matches against file names. Reload replaces the whole list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ojo3Utility.Common.Data;
using ojo3Utility.Global;

namespace ojo3Utility.Items
{
    /// <summary>番組名の一覧 (tvdb.txt: タグ,番組名 を一行ずつ)</summary>
    public static class TVDB
    {
        internal static List<KeyValuePair<string, string>> Programs { get; private set; } = new List<KeyValuePair<string, string>>();

        public static void Reload()
        {
            var path = Path.Combine(SystemPath.Current, "tvdb.txt");
            // Each line splits at its first comma only, so program names may contain commas. Lines
            // without a comma or with a blank name are dropped, and a missing file gives an empty
            // list. A new list is assigned, so code already iterating keeps the old one.
            Programs = !File.Exists(path) ? new List<KeyValuePair<string, string>>() : Log.ReadLines(path, CharCode.UTF8)
                .Select(l => l.Split(new[] { ',' }, 2))
                .Where(a => a.Length == 2 && a[1].Trim().Length > 0)
                .Select(a => new KeyValuePair<string, string>(a[0].Trim(), a[1].Trim()))
                .ToList();
        }
    }
}
