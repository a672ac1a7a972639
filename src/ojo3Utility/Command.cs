/*
 * Runs an external program with stdin closed and stdout and stderr redirected and read as UTF-8,
 * waits for it to exit, and returns both outputs joined. While a process runs, it is recorded
 * under a caller-chosen name in a shared list, so CurrentProcessKill on another thread can end it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ojo3Utility.Apps
{
    /// <summary>外部プログラムの実行</summary>
    public static class Command
    {
        /// <summary>
        /// Shared by all threads and only used under a lock on itself. A name may occur several
        /// times.
        /// </summary>
        private static readonly List<KeyValuePair<string, Process>> _running = new List<KeyValuePair<string, Process>>();

        /// <summary>環境変数 ComSpec</summary>
        public static string ComSpec => Environment.GetEnvironmentVariable("ComSpec");

        /// <summary>実行して標準出力と標準エラーを返す (起動できなければ空)</summary>
        public static string Run(string file, string args, ProcessPriorityClass priority, string name)
        {
            // Windows 以外では引数がシェルの規則で分けられるので、引用符を閉じる '\' を二重にする
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                args = Regex.Replace(args, @"(?<!\\)(\\(?:\\\\)*)""(?=\s|$)", "$1$1\"");

            // Shell execute must be off for the streams to be redirected.
            var psi = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            try
            {
                // If Process.Start fails, for example because the file is missing, the catch
                // returns an empty string. That looks the same as a program that printed nothing.
                using (var p = Process.Start(psi))
                {
                    var item = new KeyValuePair<string, Process>(name, p);
                    lock (_running) _running.Add(item);
                    // Setting the priority can fail, for instance if the process has already
                    // exited. The failure is ignored and the run goes on.
                    try { p.PriorityClass = priority; } catch (Exception) { }
                    // Closing stdin at once gives the child end-of-input, so a program that waits
                    // for input does not hang.
                    p.StandardInput.Close();

                    // stderr is drained in the background while stdout is read here. Reading the
                    // two streams one after the other could deadlock once the child fills the
                    // other pipe.
                    var error = p.StandardError.ReadToEndAsync();
                    // The result is the stdout text followed directly by the stderr text.
                    var output = p.StandardOutput.ReadToEnd() + error.Result;
                    p.WaitForExit();
                    lock (_running) _running.Remove(item);
                    return output;
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>name で実行中のプロセスを終わらせる</summary>
        public static void CurrentProcessKill(string name)
        {
            // Kills every process registered under name. A process that has already ended throws
            // from Kill, and that exception is ignored.
            lock (_running)
                foreach (var p in _running.Where(r => r.Key == name).Select(r => r.Value))
                    try { p.Kill(); } catch (Exception) { }
        }
    }
}
