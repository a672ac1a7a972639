using System;
using System.IO;

namespace ojo3Utility.Global
{
    /// <summary>実行時のパス</summary>
    public static class SystemPath
    {
        /// <summary>作業フォルダ (毎回読み直す)</summary>
        public static string Current => Environment.CurrentDirectory;

        /// <summary>php や ffmpeg を置くフォルダ</summary>
        public static string Binary => Path.Combine(Current, "bin");
    }
}
