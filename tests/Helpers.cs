/*
 * Test support. Work finds the repository root, hands out ports, builds a temporary working folder
 * and sends raw HTTP over TCP. Keyboard takes over console input and output, so a test can type
 * lines and read what was printed. Folder changes the process-wide current folder and Keyboard
 * swaps the global console streams, so tests run one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace norleRen.Tests
{
    /// <summary>A working folder holding a copy of the shipped html/ and log/setting.txt.</summary>
    static class Work
    {
        /// <summary>
        /// Found once, when Work is first used.
        /// </summary>
        public static readonly string Repo = FindRepo();
        /// <summary>
        /// Advanced by 2 on each NextPort call, so the first call returns 49302.
        /// </summary>
        static int _port = 49300;

        /// <summary>
        /// Walks up from the test assembly's folder until a folder holds stubs/cmd. TrimEnd('/')
        /// stops a trailing slash from making GetDirectoryName return the same folder.
        /// </summary>
        static string FindRepo()
        {
            var dir = Path.GetDirectoryName(typeof(Work).Assembly.Location);
            while (!File.Exists(Path.Combine(dir, "stubs", "cmd"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// Interlocked gives each concurrent caller a different value.
        /// </summary>
        public static int NextPort() => Interlocked.Add(ref _port, 2);

        /// <summary>Makes the folder, writes the settings and makes it the current folder.</summary>
        public static string Folder(string settings)
        {
            // Each test gets a new folder under temp named by a GUID, so tests never see each
            // other's files.
            var dir = Path.Combine(Path.GetTempPath(), "norleRen-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Repo, "html"), Path.Combine(dir, "html"));
            Directory.CreateDirectory(Path.Combine(dir, "log"));
            File.WriteAllText(Path.Combine(dir, "log", "setting.txt"), settings);
            // Sets the process-wide current folder, which SystemPath.Current and
            // Settings.GetLogPath read at call time.
            Environment.CurrentDirectory = dir;
            return dir;
        }

        /// <summary>Copies a folder with everything below it.</summary>
        public static void Copy(string from, string to)
        {
            // Only files are listed, so empty subfolders are not recreated.
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path is made by cutting from and its separator off the front. from
                // "/r/html" and "/r/html/css/a.css" give "css/a.css".
                var file = Path.Combine(to, f.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.Copy(f, file);
            }
        }

        /// <summary>
        /// Sends the whole request and returns only once the server closes the connection.
        /// </summary>
        public static string Send(int port, string request)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (var stream = client.GetStream())
            using (var buffer = new MemoryStream())
            {
                // A read waits at most 30 seconds for data before failing.
                client.ReceiveTimeout = 30000;
                var bytes = Encoding.UTF8.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // CopyTo reads until the end of the stream, which comes when the server closes.
                stream.CopyTo(buffer);
                return Encoding.UTF8.GetString(buffer.ToArray());
            }
        }

        /// <summary>
        /// Builds a minimal HTTP/1.1 request with no body.
        /// </summary>
        public static string Get(int port, string path, string method = "GET") =>
            Send(port, $"{method} {path} HTTP/1.1\r\nHost: 127.0.0.1\r\nUser-Agent: test\r\n\r\n");

        /// <summary>
        /// Expects header lines ended by a bare "\n" and returns everything after the first "\n\n".
        /// </summary>
        public static string Body(string response) => response.Substring(response.IndexOf("\n\n", StringComparison.Ordinal) + 2);

        /// <summary>
        /// Polls every 100 ms. The condition is checked before the deadline, so a condition that
        /// comes true just in time still counts.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    /// <summary>Console input typed one line at a time, and the console output seen so far.</summary>
    sealed class Keyboard : TextReader
    {
        /// <summary>
        /// Typed lines queue here until ReadLine takes them.
        /// </summary>
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        readonly StringWriter _text = new StringWriter();
        readonly TextWriter _output;
        /// <summary>
        /// The original console streams are saved so Dispose can put them back.
        /// </summary>
        readonly TextReader _in = Console.In;
        readonly TextWriter _out = Console.Out;

        public Keyboard()
        {
            // Writes from any thread go through a synchronized wrapper around one StringWriter.
            _output = TextWriter.Synchronized(_text);
            // From here on, Console.ReadLine and console output on every thread use this object.
            Console.SetIn(this);
            Console.SetOut(_output);
        }

        public void Type(params string[] lines) { foreach (var l in lines) _lines.Add(l); }

        /// <summary>
        /// Everything printed so far.
        /// </summary>
        public string Output { get { lock (_output) return _text.ToString(); } }

        /// <summary>
        /// Blocks until a line is typed. There is no end of input, so a reader waits as long as
        /// nothing is typed.
        /// </summary>
        public override string ReadLine() => _lines.Take();

        protected override void Dispose(bool disposing)
        {
            // Puts back the console streams saved at construction.
            Console.SetIn(_in);
            Console.SetOut(_out);
        }
    }
}
