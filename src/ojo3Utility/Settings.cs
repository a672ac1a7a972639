/*
 * Loads and saves an object's public properties as Name=Value lines. On save, each line is
 * preceded by a '#' line holding the property's [Description] or its name. Load skips lines
 * starting with '#' and keys no writable property matches, and converts values with the invariant
 * culture. Save rewrites the whole file through Log.Write.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ojo3Utility.Global;

namespace ojo3Utility.Common.Data
{
    /// <summary>Name=Value 形式の設定ファイル</summary>
    public static class Settings
    {
        /// <summary>log フォルダのパス (フォルダは作成する)</summary>
        public static string GetLogPath(string name)
        {
            // Resolved against the current folder at call time, so it follows later changes to
            // Environment.CurrentDirectory.
            var dir = Path.Combine(SystemPath.Current, "log");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>設定ファイルの値を target の公開プロパティに読み込む</summary>
        public static bool Load<T>(string path, T target)
        {
            if (!File.Exists(path)) return false;

            // Only writable properties are filled, and names must match in case.
            var props = target.GetType().GetProperties().Where(p => p.CanWrite).ToDictionary(p => p.Name);
            foreach (var line in Log.ReadLines(path, CharCode.UTF8).Where(l => !l.StartsWith("#")))
            {
                var i = line.IndexOf('=');
                // i < 1 skips lines with no '=' and lines that start with '='. The split is at the
                // first '=', so "Url=a=b" sets Url to "a=b".
                if (i < 1 || !props.TryGetValue(line.Substring(0, i).Trim(), out var prop)) continue;
                // Convert.ChangeType throws if a value does not fit the type, for example "abc"
                // for an int. Properties set on earlier lines keep their new values.
                prop.SetValue(target, Convert.ChangeType(line.Substring(i + 1).Trim(), prop.PropertyType, CultureInfo.InvariantCulture));
            }
            return true;
        }

        /// <summary>target の公開プロパティを説明付きで書き出す</summary>
        public static bool Save<T>(string path, T target)
        {
            var sb = new StringBuilder();
            foreach (var prop in target.GetType().GetProperties())
            {
                sb.AppendLine("# " + (prop.GetPropDescription() ?? prop.Name));
                sb.AppendLine($"{prop.Name}={prop.GetValue(target)}");
            }
            // With append false the whole file is rewritten, so the int.MaxValue limit never comes
            // into play.
            Log.Write(path, sb.ToString(), false, int.MaxValue);
            return true;
        }
    }
}
