/*
 * Tests the NorleRen web server over real HTTP requests to a copy of the html folder, with extra
 * files added for each case. The cases cover content types by extension, 404 for missing paths and
 * for paths that escape the root, 400 for other verbs, HEAD, folder redirects, index pages and
 * listings, PHP runs, logging and events, and console commands. The constructor starts the server
 * and Dispose stops and disposes it, so each test has its own server and port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ojo3Utility.Apps;
using Xunit;

namespace norleRen.Tests
{
    /// <summary>NorleRen started on a copy of the shipped html/, as Program starts it with "web".</summary>
    public class NorleRenTests : IDisposable
    {
        readonly int _port = Work.NextPort();
        readonly string _dir;
        readonly NorleRen _server;

        public NorleRenTests()
        {
            // Logging=True turns on the access.log checked in the events test.
            _dir = Work.Folder($"Port={_port}\nUseEnvPath=True\nLogging=True\n");
            File.WriteAllText(Path.Combine(_dir, "html", "a.json"), "{}");
            // An extension with no known type, for the text/plain fallback.
            File.WriteAllText(Path.Combine(_dir, "html", "a.unknown"), "?");
            Directory.CreateDirectory(Path.Combine(_dir, "html", "with"));
            // "with" has an index page and "without" has none, so the two folder responses can be
            // compared; one name holds a space to check the listing links.
            File.WriteAllText(Path.Combine(_dir, "html", "with", "index.html"), "index page");
            Directory.CreateDirectory(Path.Combine(_dir, "html", "without"));
            File.WriteAllText(Path.Combine(_dir, "html", "without", "one.txt"), "1");
            File.WriteAllText(Path.Combine(_dir, "html", "without", "two words.txt"), "2");
            _server = new NorleRen();
            _server.Load();
            Assert.True(_server.Start());
        }

        public void Dispose()
        {
            _server.Stop();
            _server.Dispose();
        }

        [Fact]
        public void GetAnswersTheFileWithTheTypeOfItsExtension()
        {
            var res = Work.Get(_port, "/inc/footer.html");
            Assert.StartsWith("HTTP/1.1 200 OK", res);
            Assert.Contains("Content-Type: text/html; charset=UTF-8", res);
            Assert.Equal(File.ReadAllText(Path.Combine(_dir, "html", "inc", "footer.html")), Work.Body(res));
            Assert.Contains("Content-Type: application/json", Work.Get(_port, "/a.json"));
            // An unknown extension is served as text/plain.
            Assert.Contains("Content-Type: text/plain", Work.Get(_port, "/a.unknown"));
        }

        [Fact]
        public void MissingFilesAndPathsOutsideTheRootAnswer404AndOtherVerbs400()
        {
            var missing = Work.Get(_port, "/nothing.html");
            Assert.StartsWith("HTTP/1.1 404 Not Found", missing);
            Assert.Contains("<h2>404: NotFound</h2>", missing);
            Assert.Contains("<title>404: NotFound</title>", missing);
            // A plain "..", an encoded "%2e%2e" and an encoded "..%2f" all try to reach
            // log/setting.txt above the root, and each must get 404.
            Assert.StartsWith("HTTP/1.1 404", Work.Get(_port, "/../log/setting.txt"));
            Assert.StartsWith("HTTP/1.1 404", Work.Get(_port, "/%2e%2e/log/setting.txt"));
            Assert.StartsWith("HTTP/1.1 404", Work.Get(_port, "/inc/..%2f..%2flog/setting.txt"));
            // Verbs other than GET and HEAD get 400.
            Assert.StartsWith("HTTP/1.1 400 Bad Request", Work.Get(_port, "/a.json", "PUT"));
        }

        [Fact]
        public void HeadAnswers200ForAFileAnd404Otherwise()
        {
            var file = Work.Get(_port, "/a.json", "HEAD");
            Assert.StartsWith("HTTP/1.1 200 OK", file);
            // HEAD returns the status and headers with an empty body.
            Assert.Equal("", Work.Body(file));
            Assert.StartsWith("HTTP/1.1 404", Work.Get(_port, "/none.json", "HEAD"));
            // A folder without an index file gets 404 for HEAD even though GET lists it.
            Assert.StartsWith("HTTP/1.1 404", Work.Get(_port, "/without/", "HEAD"));
        }

        [Fact]
        public void FoldersRedirectThenAnswerTheirIndexOrAListing()
        {
            var redirect = Work.Get(_port, "/with");
            Assert.StartsWith("HTTP/1.1 302", redirect);
            // A folder path without a trailing slash is redirected to the same path with one; the
            // Location header ends with a bare "\n".
            Assert.Contains($"Location: http://127.0.0.1:{_port}/with/\n", redirect);
            Assert.Equal("index page", Work.Body(Work.Get(_port, "/with/")));

            var listing = Work.Body(Work.Get(_port, "/without/"));
            Assert.Contains(@"<a href=""./one.txt"">one.txt</a>", listing);
            Assert.Contains(@"<a href=""./two words.txt"">two words.txt</a>", listing);
            // A listing begins with the parent link and then links each file by its name, spaces
            // unencoded.
            Assert.StartsWith(@"<a href=""../"">..</a>", listing);
        }

        [Fact]
        public void PhpFromThePathRunsWithTheQueryAsArgumentsAndAParseErrorIs500()
        {
            // The script prints its arguments after the script name joined by "|", so each query
            // pair arrives as one decoded "key=value" argument.
            File.WriteAllText(Path.Combine(_dir, "html", "args.php"), "<?php echo implode('|', array_slice($argv, 1));");
            File.WriteAllText(Path.Combine(_dir, "html", "with", "index.php"), "<?php echo 'php index';");
            File.WriteAllText(Path.Combine(_dir, "html", "bad.php"), "<?php echo 'a' echo 'b';");
            File.WriteAllText(Path.Combine(_dir, "html", "UP.PHP"), "<?php echo 'upper';");
            File.WriteAllText(Path.Combine(_dir, "html", "quiet.php"), "<?php $secret = 1;");

            // "x%20y" is decoded to "x y" before it reaches PHP.
            var res = Work.Get(_port, "/args.php?a=1&b=x%20y");
            Assert.StartsWith("HTTP/1.1 200 OK", res);
            Assert.Equal("a=1|b=x y", Work.Body(res));
            // with/ holds both index.php and index.html, and the PHP index is the one served.
            Assert.Equal("php index", Work.Body(Work.Get(_port, "/with/")));
            var bad = Work.Get(_port, "/bad.php");
            Assert.StartsWith("HTTP/1.1 500", bad);
            // A script that fails to parse gives 500, with PHP's error text as the body.
            Assert.Contains("Parse error:", Work.Body(bad));
            // Upper-case .PHP is run as PHP too.
            Assert.Equal("upper", Work.Body(Work.Get(_port, "/UP.PHP")));
            var quiet = Work.Get(_port, "/quiet.php");
            Assert.StartsWith("HTTP/1.1 200 OK", quiet);
            // A script that prints nothing still gets 200 with an empty body.
            Assert.Equal("", Work.Body(quiet));
        }

        [Fact]
        public void EachResponseIsLoggedAndReportedThroughTheEvents()
        {
            var states = new List<HttpStateEventArgs>();
            // The event fires on a server thread, so the list is locked on both sides.
            _server.ProgressInvoker.HttpStateChanged += (s, e) => { lock (states) states.Add(e); };
            Work.Get(_port, "/nothing.html");

            Assert.True(Work.WaitFor(() => { lock (states) return states.Count > 0; }, 10));
            Assert.Equal(HttpStatusCode.NotFound, states[0].StatusCode);
            Assert.Equal("/nothing.html", states[0].Path);
            Work.Get(_port, "/a.json");
            var log = Path.Combine(_dir, "html", "log", "access.log");
            // The access log is written under html/log after the response, so the test waits for
            // the line instead of reading it once.
            Assert.True(Work.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("\"GET /a.json\" OK \"test\""), 10));
        }

        [Fact]
        public void ConsoleCommandsRunUntilExit()
        {
            var messages = new List<string>();
            _server.Message.HttpStateChanged += (s, e) => { lock (messages) messages.Add(e.Message); };
            using (var keys = new Keyboard())
            {
                var wait = Task.Run(() => _server.KeyWait());
                // The commands run in order; the test waits for the reboot message, then checks
                // that the server still answers.
                keys.Type("help", "info", "cls", "clean", "netstat", "reboot");
                Assert.True(Work.WaitFor(() => keys.Output.Contains("再起動しました"), 20), keys.Output);
                Assert.StartsWith("HTTP/1.1 200", Work.Get(_port, "/a.json"));
                keys.Type("quit");
                Assert.True(Work.WaitFor(() => wait.IsCompleted, 10));
                // With console input at end of stream, a new KeyWait must return by itself.
                Console.SetIn(TextReader.Null);
                Assert.True(Task.Run(() => _server.KeyWait()).Wait(10000), "end of input stops the wait");

                Assert.Contains("[netstat]", keys.Output);
                Assert.Contains("Memory =>", keys.Output);
                // The netstat output must show a LISTEN entry on this server's port.
                Assert.Matches($@"LISTEN.*:{_port}\b", keys.Output);
                lock (messages) Assert.Contains($"Listening on http://127.0.0.1:{_port}", messages);
            }
        }

        [Fact]
        public void ReloadWithoutATemplateStopsTheServer()
        {
            // Without the error template, reload can't complete and the server ends up not
            // listening.
            File.Delete(Path.Combine(_dir, "html", "inc", "error.html"));
            using (var keys = new Keyboard())
            {
                var wait = Task.Run(() => _server.KeyWait());
                keys.Type("reload");
                Assert.True(Work.WaitFor(() => wait.IsCompleted, 10));
                Assert.False(_server.IsListening);
            }
        }
    }
}
