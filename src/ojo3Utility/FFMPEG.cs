/*
 * Locates ffmpeg, takes ffprobe from the same folder, and runs both through Command.Run. ffprobe's
 * plain-text output is then parsed to check whether a file is readable, to read one value, or to
 * count streams. FFmpeg starts as bin/ffmpeg.exe under the current folder, and LoadEnvironment may
 * replace it with the path SystemInfo.FindBinPath finds.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ojo3Utility.Global;

namespace ojo3Utility.Apps
{
    /// <summary>ffmpeg と ffprobe</summary>
    public static class FFMPEG
    {
        /// <summary>
        /// Fixed from the current folder as it is when the type is first used. Later changes to the
        /// working folder do not move it.
        /// </summary>
        public static string FFmpeg { get; private set; } = Path.Combine(SystemPath.Binary, "ffmpeg.exe");

        public static string CodecCpu => "libx264";

        public static string CodecGpu => "h264_nvenc";

        /// <summary>ffmpeg と同じフォルダの ffprobe</summary>
        private static string FFprobe => Path.Combine(Path.GetDirectoryName(FFmpeg), Path.GetFileName(FFmpeg).Replace("ffmpeg", "ffprobe"));

        /// <summary>PATH から探す</summary>
        public static void LoadEnvironment()
        {
            // FindBinPath looks in bin/ffmpeg and then on PATH. FFmpeg changes only when it finds
            // a file.
            var path = FFmpeg;
            if (SystemInfo.FindBinPath("ffmpeg", "ffmpeg", ref path)) FFmpeg = path;
        }

        /// <summary>GPU コーデックで 1 フレームをエンコードできるか</summary>
        public static bool LoadGpu() =>
            File.Exists(FFmpeg) && Command.Run(FFmpeg, $"-v error -f lavfi -i color -frames:v 1 -c:v {CodecGpu} -f null -", ProcessPriorityClass.Normal, "LoadGpu").Length == 0;

        /// <summary>ffprobe で読めるか</summary>
        public static bool CheckFile(string path, bool report = true)
        {
            // With -v error, a readable file prints a format_name= line and an unreadable one
            // prints only the error text. That error text is printed when report is true.
            var ret = Probe($"-v error -show_entries format=format_name -of default=nw=1 \"{path}\"");
            // Multiline lets ^ match at the start of any line, so other lines printed before it do
            // not hide the match.
            var ok = Regex.IsMatch(ret, "^format_name=", RegexOptions.Multiline);
            if (!ok && report) System.Console.WriteLine(ret);
            return ok;
        }

        /// <summary>ストリームかフォーマットの項目の最初の値</summary>
        public static string GetProperty(string path, string key) =>
            Probe($"-v quiet -show_entries stream={key}:format={key} -of default=nw=1:nk=1 \"{path}\"")
                .Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && l != "N/A") ?? string.Empty;

        /// <summary>
        /// Counts the non-blank lines of the CSV index list, one per stream. An unreadable file or
        /// a missing ffprobe gives 0, because -v quiet and the empty result of Run leave no lines.
        /// </summary>
        public static int GetStreamsCount(string path) =>
            Probe($"-v quiet -show_entries stream=index -of csv=p=0 \"{path}\"").Split('\n').Count(l => l.Trim().Length > 0);

        /// <summary>
        /// Every probe runs under the name "FFprobe", so CurrentProcessKill("FFprobe") would end
        /// all probes running at that moment.
        /// </summary>
        private static string Probe(string args) => Command.Run(FFprobe, args, ProcessPriorityClass.Normal, "FFprobe");
    }
}
