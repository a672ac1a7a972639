/*
 * Describes one media file: its file facts, an id derived from its path, and a program name
 * matched against the TVDB list. GetAllRecordItems builds items from a folder scan. CheckUpDate
 * compares an earlier list with the disk on a worker thread, keeping the items whose files still
 * exist and appending new files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ojo3Utility.Items
{
    /// <summary>メディアファイル一つ</summary>
    public class RecordItem
    {
        public string Guid { get; set; }
        public string FullName { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        public long Length { get; set; }
        public FileAttributes Attributes { get; set; }
        public string Tag { get; set; }
        public string ProgramName { get; set; }
        public string SubProgramName { get; set; }
        public bool HasSeries { get; set; }
        public string Duration { get; set; }
        public bool IsPlay { get; set; }
        public string Debug { get; set; }

        /// <summary>
        /// ObjectExtensions.Clone&lt;T&gt; and XmlSerializer both require a public parameterless
        /// constructor.
        /// </summary>
        public RecordItem() { }

        public RecordItem(FileInfo file)
        {
            FullName = file.FullName;
            FileName = file.Name;
            Name = Path.GetFileNameWithoutExtension(file.Name);
            Extension = file.Extension;
            Length = file.Length;
            Attributes = file.Attributes;
            // Tag defaults to the name of the folder that holds the file. A TVDB match replaces it
            // below.
            Tag = file.Directory.Name;

            // キャッシュやサムネイルの名前が再スキャン後も変わらないよう、パスから作る
            using (var md5 = MD5.Create())
                Guid = new System.Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(FullName))).ToString();

            // The first TVDB entry whose program name occurs in the file name wins, so the order
            // of the list decides overlaps. TVDB.Reload must have run first, or nothing matches.
            var program = TVDB.Programs.FirstOrDefault(p => Name.Contains(p.Value));
            // The default KeyValuePair has a null Value, and that marks no match.
            HasSeries = program.Value != null;
            ProgramName = HasSeries ? program.Value : Name;
            if (HasSeries) Tag = program.Key;
            // Strips a trailing number and the separators before it: "Show_#12" and "Show 03" both
            // give "Show", and a name made only of digits gives "".
            SubProgramName = Regex.Replace(Name, @"[\s_#-]*\d+$", string.Empty);
        }

        /// <summary>フォルダ内のファイルごとの項目 (ファイル名順)</summary>
        public static IEnumerable<RecordItem> GetAllRecordItems(string folder, SearchOption searchOption, SortKey sortKey, OrderBy orderBy)
        {
            // The folder must exist, or DirectoryInfo.GetFiles throws.
            var items = new DirectoryInfo(folder).GetFiles("*", searchOption).Select(f => new RecordItem(f));
            // Any orderBy other than FileName sorts by full path. ToList runs the scan now rather
            // than when the result is enumerated.
            return (orderBy == OrderBy.FileName ? items.OrderBy(i => i.FileName) : items.OrderBy(i => i.FullName)).ToList();
        }

        /// <summary>フォルダを再スキャンし、残っている項目と新しいファイルを合わせる</summary>
        public static Task<UpdateResult> CheckUpDate(string folder, List<RecordItem> old) => Task.Run(() =>
        {
            // Items whose files are gone are dropped. The old list itself is not changed.
            var items = old.Where(o => File.Exists(o.FullName)).ToList();
            // Only files not already listed are added, so surviving items keep values such as
            // Duration and IsPlay. Each new file is matched by a linear search of items, so the
            // cost grows with the old count times the scanned count.
            var added = GetAllRecordItems(folder, SearchOption.AllDirectories, SortKey.Default, OrderBy.FileName)
                .Where(n => !items.Any(o => o.FullName == n.FullName)).ToList();
            // The list has changed if any file disappeared or appeared, and a renamed file counts
            // as both. Items holds the surviving items in their old order, followed by the new
            // files in file-name order.
            var isChanged = items.Count != old.Count || added.Count > 0;
            items.AddRange(added);
            return new UpdateResult { IsChanged = isChanged, Items = items };
        });

        /// <summary>CheckUpDate の結果</summary>
        public class UpdateResult
        {
            public bool IsChanged { get; set; }
            public List<RecordItem> Items { get; set; }
        }
    }
}
