/*
 * Saves a string as one UTF-8 entry in a zip file and reads it back. On reading, the texts of all
 * entries are joined.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace ojo3Archiver
{
    /// <summary>テキストを zip で保存する</summary>
    public static class Ojo3Zip
    {
        /// <summary>text を一つのエントリとして持つ zip を作る</summary>
        public static void Write(string path, string text, string entryName, CompressionLevel compressionLevel)
        {
            // Any old archive is deleted first, so the new file holds only this one entry and
            // nothing from an earlier save.
            if (File.Exists(path)) File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry(entryName, compressionLevel).Open(), Encoding.UTF8))
                writer.Write(text);
        }

        /// <summary>エントリのテキスト (ファイルが無ければ空)</summary>
        public static string Read(string path)
        {
            if (!File.Exists(path)) return string.Empty;
            using (var zip = ZipFile.OpenRead(path))
                return string.Concat(zip.Entries.Select(e =>
                {
                    // Each entry is decoded as UTF-8. An archive with several entries gives their
                    // texts joined with no separator.
                    using (var reader = new StreamReader(e.Open(), Encoding.UTF8)) return reader.ReadToEnd();
                }));
        }
    }
}
