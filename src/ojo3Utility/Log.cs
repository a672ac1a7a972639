/*
 * Reads and writes text files. The parent folder is created before any write, writes always use
 * UTF-8 without a BOM, and reads choose the encoding from CharCode. Write starts the file over
 * once it has reached a size limit, so log files stay bounded.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ojo3Utility.Common.Data
{
    /// <summary>テキストファイルの読み書き</summary>
    public static class Log
    {
        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark.
        /// </summary>
        private static readonly Encoding _utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Any value other than UTF8 falls back to the platform's default encoding.
        /// </summary>
        private static Encoding GetEncoding(CharCode charCode) => charCode == CharCode.UTF8 ? _utf8 : Encoding.Default;

        /// <summary>全体を読み込む</summary>
        public static string Read(string path, CharCode charCode) => File.ReadAllText(path, GetEncoding(charCode));

        /// <summary>行単位で読み込む</summary>
        public static List<string> ReadLines(string path, CharCode charCode) => ReadLines(path, 0, charCode);

        /// <summary>指定行から行単位で読み込む</summary>
        public static List<string> ReadLines(string path, int start, CharCode charCode) =>
            File.ReadLines(path, GetEncoding(charCode)).Skip(start).ToList();

        /// <summary>書き込む (maxBytes に達したファイルは新しく始める)</summary>
        public static void Write(string path, string text, bool append, int maxBytes)
        {
            CreateDirectory(path);
            // Once the file has reached maxBytes, the next write replaces it instead of appending.
            // With maxBytes 1000 and a 1000-byte file, the file then holds only text.
            if (File.Exists(path) && new FileInfo(path).Length >= maxBytes) append = false;
            using (var sw = new StreamWriter(path, append, _utf8)) sw.Write(text);
        }

        /// <summary>ファイルが無ければ空のファイルを作る</summary>
        public static void Touch(string path)
        {
            // An existing file is left exactly as it is.
            if (File.Exists(path)) return;
            CreateDirectory(path);
            File.WriteAllText(path, string.Empty);
        }

        /// <summary>
        /// GetFullPath comes first so that a bare file name still yields a folder, the current one,
        /// instead of an empty directory name.
        /// </summary>
        private static void CreateDirectory(string path) => Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
    }
}
