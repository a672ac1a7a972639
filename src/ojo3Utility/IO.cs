/*
 * File-system helpers that treat a missing folder as nothing found or nothing to do, plus a
 * formatter for media length built on FFMPEG.GetProperty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ojo3Utility.Apps;

namespace ojo3Utility.Common
{
    /// <summary>ファイルとフォルダの操作</summary>
    public static class IO
    {
        /// <summary>フォルダ内のファイル一覧 (フォルダが無ければ空)</summary>
        public static IEnumerable<FileInfo> GetAllFileInfo(string path, bool allDirectories = true, string pattern = null)
        {
            if (!Directory.Exists(path)) return Enumerable.Empty<FileInfo>();
            // A null pattern matches every file. AllDirectories also searches every subfolder.
            return new DirectoryInfo(path).GetFiles(pattern ?? "*", allDirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        /// <summary>フォルダの中身を空にする</summary>
        public static void DirectoryClear(string path)
        {
            // Only the contents are removed and the folder itself stays. Subfolders are deleted
            // with everything in them.
            if (!Directory.Exists(path)) return;
            var di = new DirectoryInfo(path);
            foreach (var f in di.GetFiles()) f.Delete();
            foreach (var d in di.GetDirectories()) d.Delete(true);
        }

        /// <summary>フォルダを中身ごと削除する</summary>
        public static void DirectoryDispose(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }

        /// <summary>メディアの長さ (h:mm:ss)</summary>
        public static string GetDuration(string path)
        {
            // If parsing fails, seconds stays 0, so a file ffprobe cannot read gives "0:00:00".
            double.TryParse(FFMPEG.GetProperty(path, "duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds);
            var time = TimeSpan.FromSeconds(seconds);
            // Hours do not wrap at 24. For example, 93784.5 seconds gives TotalHours 26 and mm:ss
            // "03:04", so the result is "26:03:04".
            return $"{(int)time.TotalHours}:{time:mm\\:ss}";
        }
    }
}
