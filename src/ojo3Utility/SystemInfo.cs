/*
 * Reports process memory and drive space as text, and finds an executable by looking first in a
 * subfolder of bin and then in each PATH folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ojo3Utility.Global;

namespace ojo3Utility.Apps
{
    /// <summary>システムの情報</summary>
    public static class SystemInfo
    {
        /// <summary>Binary\folder か PATH から実行ファイルを探す</summary>
        public static bool FindBinPath(string folder, string name, ref string path)
        {
            // bin/folder comes first, so a bundled copy wins over one on PATH. Empty PATH entries
            // are skipped.
            var dirs = new[] { Path.Combine(SystemPath.Binary, folder) }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
                .Where(d => d.Length > 0);
            // Each folder is tried with the bare name and then with name + ".exe". The first file
            // that exists is written to path, and path is left untouched when nothing is found.
            foreach (var file in dirs.SelectMany(d => new[] { Path.Combine(d, name), Path.Combine(d, name + ".exe") }))
            {
                if (!File.Exists(file)) continue;
                path = file;
                return true;
            }
            return false;
        }

        /// <summary>プロセスのメモリ使用量</summary>
        public static string GetMemoryInfo()
        {
            // Shows the working set from the OS and the managed heap from the GC, both in whole
            // MiB because integer division drops the rest.
            using (var p = Process.GetCurrentProcess())
                return $"Memory => WorkingSet: {p.WorkingSet64 / 1024 / 1024:N0} MB, Managed: {GC.GetTotalMemory(false) / 1024 / 1024:N0} MB";
        }

        /// <summary>path のあるドライブの空きと全体</summary>
        public static string GetDiskInfo(string path)
        {
            var full = Path.GetFullPath(path);
            // Picks the drive whose root is the longest prefix of the full path, so a path under a
            // mount point maps to that mount rather than to "/". If no drive matches, First
            // throws.
            var drive = DriveInfo.GetDrives()
                .Where(d => full.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.Name.Length)
                .First();
            // AvailableFreeSpace is what the current user may use, which can be less than the
            // total free space.
            return $"Disk {drive.Name} => Free: {drive.AvailableFreeSpace / 1024 / 1024:N0} MB / Total: {drive.TotalSize / 1024 / 1024:N0} MB";
        }
    }
}
