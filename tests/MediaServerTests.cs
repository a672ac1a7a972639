/*
 * Tests MediaServer end to end over HTTP and its WebSocket port. Each test gets a fresh folder
 * with its own settings and ports, plus a copy of a media set that ffmpeg builds once per process.
 * Starting waits for the index file and the first list page. Items are located by the GUID the
 * server gives each file, and encodes are watched through the HLS cache folders. Tests that
 * restart the server call Stop, then Dispose, then Start in that order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ojo3Archiver;
using ojo3Utility.Apps;
using Xunit;

namespace norleRen.Tests
{
    /// <summary>MediaServer started as Program starts it, on a folder of short media made with ffmpeg.</summary>
    public class MediaServerTests : IDisposable
    {
        /// <summary>
        /// Lazy builds the media only once and shares it across every test instance, since encoding
        /// with ffmpeg is slow; each test then copies it into its own folder.
        /// </summary>
        static readonly Lazy<string> _media = new Lazy<string>(MakeMedia);
        /// <summary>
        /// The WebSocket port is always _port + 1, so two consecutive ports are taken for each
        /// test.
        /// </summary>
        readonly int _port = Work.NextPort();
        readonly string _dir;
        readonly string _mediaDir;
        MediaServer _server;

        public MediaServerTests()
        {
            // DisplayCount=2 makes list chunks hold two items, and CacheCount=1 lets only one
            // encode stay cached; the tests below depend on both.
            _dir = Work.Folder($"Port={_port}\nSocketPort={_port + 1}\nUseEnvPath=True\nDisplayCount=2\nCacheCount=1\n");
            _mediaDir = Path.Combine(_dir, "media");
            Work.Copy(_media.Value, _mediaDir);
            // MediaDirectory is added after the copy so that it points at this test's own media
            // folder.
            File.AppendAllText(Path.Combine(_dir, "log", "setting.txt"), $"MediaDirectory={_mediaDir}\n");
            Start();
        }

        static string MakeMedia()
        {
            var dir = Path.Combine(Path.GetTempPath(), "norleRen-media-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "drama"));
            Directory.CreateDirectory(Path.Combine(dir, "music"));
            // Two playable clips share the "news" stem, so they form one program group with two
            // episodes.
            foreach (var name in new[] { "news 01", "news 02" })
                Ffmpeg($"-f lavfi -i testsrc=duration=2:size=160x120:rate=10 -f lavfi -i sine=duration=2 -c:v libx264 -c:a aac -shortest \"{dir}/drama/{name}.mp4\"");
            Ffmpeg($"-f lavfi -i sine=duration=2 \"{dir}/music/tone.mp3\"");
            // A file of 4000 repeated bytes that isn't valid media, for the paths that must skip
            // or reject a broken file.
            File.WriteAllBytes(Path.Combine(dir, "drama", "broken.mp4"), Enumerable.Repeat((byte)7, 4000).ToArray());
            return dir;
        }

        static void Ffmpeg(string args)
        {
            // ffmpeg must be found on PATH; -y overwrites existing output and -v error keeps the
            // log quiet, and the call blocks until the process exits.
            using (var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args) { UseShellExecute = false }))
                p.WaitForExit();
        }

        void Start()
        {
            _server = new MediaServer();
            _server.Load();
            Assert.True(_server.Start());
            // Start returns before indexing ends, so the wait is for ignore.txt to exist and for
            // the list page to render with its title.
            Assert.True(Work.WaitFor(() => File.Exists(Path.Combine(_dir, "ignore.txt")) && Page("/any.dir").Contains("<title>list.</title>")));
        }

        public void Dispose()
        {
            _server.Stop();
            _server.Dispose();
        }


        string Item(string fileName)
        {
            // The item ID is a Guid built from the 16-byte MD5 of the UTF-8 full path, so it
            // changes if the media folder or file name changes.
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(Path.Combine(_mediaDir, fileName)))).ToString();
        }

        string Page(string path) => Work.Body(Work.Get(_port, path));

        /// <summary>
        /// Singleline lets "." cross newlines; the match keeps both marker comments, so a bare
        /// block still starts with "&lt;!-- start --&gt;".
        /// </summary>
        static string Block(string page) => Regex.Match(page, "<!-- start -->.*<!-- end -->", RegexOptions.Singleline).Value;

        string Cache(string guid) => Path.Combine(_dir, "html", "ts", guid);

        /// <summary>
        /// An item counts as encoded only when its playlist is finished with #EXT-X-ENDLIST and the
        /// Cached section of the list page, before the first block marker, links to it.
        /// </summary>
        bool Encoded(string guid)
        {
            var playlist = Path.Combine(Cache(guid), "video.m3u8");
            return File.Exists(playlist) && File.ReadAllText(playlist).Contains("#EXT-X-ENDLIST")
                && Regex.Match(Page("/list.dir"), "<h2>Cached</h2>.*<!-- start -->", RegexOptions.Singleline).Value.Contains("?" + guid);
        }

        [Fact]
        public void StartIndexesTheMediaMakesThumbnailsAndASecondStartReadsTheIndexBack()
        {
            var index = Path.Combine(_dir, "log", "archives.zip");
            // The index zip records the media that were found, and no entry is Offline while the
            // server runs.
            Assert.Contains("news 01.mp4", Ojo3Zip.Read(index));
            Assert.DoesNotContain("Offline", Ojo3Zip.Read(index));
            foreach (var name in new[] { "drama/news 01.mp4", "drama/news 02.mp4" })
            {
                var png = File.ReadAllBytes(Path.Combine(_dir, "html", "thumbnail", Item(name) + ".png"));
                // Bytes 16 to 19 of a PNG hold its big-endian width in the IHDR chunk, so this
                // reads the low two bytes and expects thumbnails 150 pixels wide.
                Assert.Equal(150, (png[18] << 8) + png[19]);
            }
            Assert.False(File.Exists(Path.Combine(_dir, "html", "thumbnail", Item("drama/broken.mp4") + ".png")));

            _server.Stop();
            // Stopping marks the indexed entries Offline in the zip.
            Assert.Contains("<Attributes>Offline</Attributes>", Ojo3Zip.Read(index));
            // A file added while the server is stopped must not appear after restart, which shows
            // that the second start reads the saved index instead of rescanning.
            File.Copy(Path.Combine(_mediaDir, "drama", "news 01.mp4"), Path.Combine(_mediaDir, "drama", "late 03.mp4"));
            _server.Dispose();
            Start();
            var page = Page("/any.dir");
            Assert.Contains("pr=news%2001", page);
            Assert.DoesNotContain("late", page);
        }

        [Fact]
        public void ListPagesGiveChunksFiltersAndTheBareBlock()
        {
            var first = Page("/any.dir");
            // The drama count of 3 includes broken.mp4, so the tag count includes the unplayable
            // file.
            Assert.Contains(@"<a href=""/list.dir?tg=drama"">drama (3)</a>", first);
            Assert.Contains(@"<a href=""/list.dir?tg=music"">music (1)</a>", first);
            Assert.Contains(@"<a href=""/list.dir?pr=news%2001"">news 01 (1)</a>", first);
            var second = Page("/any.dir");
            // Two requests to the same page return successive chunks; the item IDs from both must
            // come only from the three playable files.
            var items = Regex.Matches(Block(first) + Block(second), @"view\.video\?([0-9a-f-]{36})").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Subset(items.ToHashSet(), new[] { "drama/news 01.mp4", "drama/news 02.mp4", "music/tone.mp3" }.Select(Item).ToHashSet());
            // DisplayCount=2 limits each chunk to two list entries.
            Assert.Equal(2, Regex.Matches(Block(first), "<li>").Count);

            Assert.Equal(new[] { Item("music/tone.mp3") }, Regex.Matches(Block(Page("/any.dir?tg=music")), @"\?([0-9a-f-]{36})").Cast<Match>().Select(m => m.Groups[1].Value));
            var program = Block(Page("/any.dir?pr=news%2002"));
            Assert.Contains(Item("drama/news 02.mp4"), program);
            Assert.DoesNotContain(Item("drama/news 01.mp4"), program);
            // A numeric-only query returns the bare block without the page around it.
            Assert.StartsWith("<!-- start -->", Page("/any.dir?1700000000000"));
            // A query key the server doesn't accept gets its refusal message.
            Assert.Contains("許可されていません", Page("/any.dir?x=1"));
            Assert.Contains("検索画面の実装", Page("/any.dir?search"));
        }

        [Fact]
        public void VideoPageEncodesHlsThatIsServedAndTheWebSocketIsTold()
        {
            var guid = Item("drama/news 01.mp4");
            var page = Page("/view.video?" + guid);
            Assert.Contains("<title>news 01</title>", page);
            Assert.Contains("<tr><th>FileName</th><td>news 01.mp4</td></tr>", page);
            Assert.Contains($"view.video?{Item("drama/news 02.mp4")}", page);
            Assert.Contains($"src=\"/ts/{guid}/video.m3u8\"", page);
            // The page tells the browser the WebSocket address, built from SocketPort, which is
            // _port + 1.
            Assert.Contains($"var prefix = \"http://127.0.0.1:{_port + 1}/\";", page);

            using (var client = new TcpClient("127.0.0.1", _port + 1))
            {
                var stream = client.GetStream();
                // The timeout makes a missing reply fail the test instead of hanging it.
                stream.ReadTimeout = 30000;
                var key = Convert.ToBase64String(System.Guid.NewGuid().ToByteArray());
                var hello = Encoding.ASCII.GetBytes($"GET / HTTP/1.1\r\nHost: x\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: {key}\r\nSec-WebSocket-Version: 13\r\n\r\n");
                stream.Write(hello, 0, hello.Length);
                var buffer = new byte[1024];
                var answer = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                // The expected accept value is the base64 SHA-1 of the key plus the fixed GUID
                // from the WebSocket handshake.
                var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                Assert.StartsWith("HTTP/1.1 101", answer);
                Assert.Contains("Sec-WebSocket-Accept: " + accept, answer);

                var mask = new byte[] { 1, 2, 3, 4 };
                // 0x81 is a final text frame; 0x80 sets the mask bit, and the 36-character GUID
                // fits in the 7-bit length. Each payload byte is XORed with mask[i % 4].
                var frame = new byte[] { 0x81, (byte)(0x80 | guid.Length) }.Concat(mask).Concat(guid.Select((c, i) => (byte)(c ^ mask[i % 4]))).ToArray();
                // The frame comes in two packets: its head and mask, then the text.
                stream.Write(frame, 0, 6);
                // The pause makes the head and the payload arrive separately, so the server has to
                // join a frame that comes in parts.
                System.Threading.Thread.Sleep(300);
                stream.Write(frame, 6, frame.Length - 6);
                // The server's reply is an unmasked text frame, so its second byte is the payload
                // length itself.
                Assert.Equal(2, stream.Read(buffer, 0, 2));
                Assert.Equal(0x81, buffer[0]);
                var message = new byte[buffer[1]];
                // Read can return fewer bytes than asked, so it loops until the whole message is
                // in.
                for (var read = 0; read < message.Length;) read += stream.Read(message, read, message.Length - read);
                Assert.NotEmpty(Encoding.UTF8.GetString(message));
            }

            Assert.True(Work.WaitFor(() => Encoded(guid)));
            var playlist = Work.Get(_port, $"/ts/{guid}/video.m3u8");
            Assert.Contains("Content-Type: application/vnd.apple.mpegurl", playlist);
            // The segment name is the first playlist line ending in .ts; Multiline anchors ^ and $
            // at each line.
            var segment = Regex.Match(playlist, @"^\S+\.ts$", RegexOptions.Multiline).Value;
            var ts = Work.Get(_port, $"/ts/{guid}/{segment}");
            Assert.Contains("Content-Type: video/mp2t", ts);
            // The segment is sent whole: its Content-Length equals the cached file's size.
            Assert.Equal(new FileInfo(Path.Combine(Cache(guid), segment)).Length.ToString(), Regex.Match(ts, @"Content-Length: (\d+)").Groups[1].Value);

            // news 01 was stream-copied; a source that can't be is still encoded to H.264 after it.
            Ffmpeg($"-f lavfi -i testsrc=duration=2:size=160x120:rate=10 -c:v mpeg4 \"{_mediaDir}/drama/clip.avi\"");
            // The reload query makes the new clip.avi known before its ID is requested.
            Page("/any.dir?reload");
            var clip = Item("drama/clip.avi");
            Page("/view.video?" + clip);
            Assert.True(Work.WaitFor(() => Encoded(clip)));
            // The first segment of the re-encoded clip is checked by its codec name.
            Assert.Equal("h264", FFMPEG.GetProperty(Path.Combine(Cache(clip), "000.ts"), "codec_name"));
        }

        [Fact]
        public void VideoRequestsWithoutAPlayableFileAnswerTheErrorPage()
        {
            // A missing ID and a value that isn't a GUID both get the missing-ID message.
            Assert.Contains("IDがありません", Page("/view.video"));
            Assert.Contains("IDがありません", Page("/view.video?not-a-guid"));
            // A well-formed ID that matches no file gets the no-video message.
            Assert.Contains("動画ファイルがありません", Page("/view.video?" + System.Guid.NewGuid()));
            // The broken file is indexed but fails to encode, so its page is the 404 error page
            // with the corruption message.
            var broken = Page("/view.video?" + Item("drama/broken.mp4"));
            Assert.Contains("<h2>404: NotFound</h2>", broken);
            Assert.Contains("ファイル破損によりエンコードに失敗したファイルです", broken);
            // Deleting a file after it was indexed makes its ID answer like an unknown one.
            File.Delete(Path.Combine(_mediaDir, "drama", "news 02.mp4"));
            Assert.Contains("動画ファイルがありません", Page("/view.video?" + Item("drama/news 02.mp4")));
        }

        [Fact]
        public void CacheCountBoundsTheCacheAndQueriesDeleteAndReload()
        {
            string a = Item("drama/news 01.mp4"), b = Item("music/tone.mp3");
            Page("/view.video?" + a);
            Assert.True(Work.WaitFor(() => Encoded(a)));
            Page("/view.video?" + b);
            Assert.True(Work.WaitFor(() => Encoded(b)));
            // With CacheCount=1, finishing the encode of b removes a's cache folder.
            Assert.False(Directory.Exists(Cache(a)));

            Assert.Equal("キャッシュを削除しました.", Page("/any.dir?delete=" + b));
            Assert.False(Directory.Exists(Cache(b)));
            // A second delete of the same ID fails because its cache is already gone.
            Assert.Equal("キャッシュを削除できません.", Page("/any.dir?delete=" + b));

            File.Copy(Path.Combine(_mediaDir, "drama", "news 01.mp4"), Path.Combine(_mediaDir, "drama", "late 03.mp4"));
            // Reload rescans the media, so the copied file now appears in the index zip.
            Assert.Equal("インデックスファイルをリロードしました.", Page("/any.dir?reload"));
            Assert.Contains("late 03.mp4", Ojo3Zip.Read(Path.Combine(_dir, "log", "archives.zip")));
        }

        [Fact]
        public void SaveModeKeepsOnlyTheLatestEncode()
        {
            _server.Stop();
            _server.Dispose();
            // These lines come after the constructor's CacheCount=1; the result shows the later
            // value is the one used.
            File.AppendAllText(Path.Combine(_dir, "log", "setting.txt"), "CacheCount=5\nSaveMode=True\n");
            Start();
            string a = Item("drama/news 01.mp4"), b = Item("drama/news 02.mp4");
            Page("/view.video?" + a);
            Assert.True(Work.WaitFor(() => Encoded(a)));
            Page("/view.video?" + b);
            Assert.True(Work.WaitFor(() => Encoded(b)));
            // Even with room for five, SaveMode leaves only the last encode in the ts folder.
            Assert.Equal(new[] { Cache(b) }, Directory.GetDirectories(Path.Combine(_dir, "html", "ts")));
        }

        [Fact]
        public void ConsoleCommandsDeleteInfoCheckAndExit()
        {
            var a = Item("drama/news 01.mp4");
            Page("/view.video?" + a);
            Assert.True(Work.WaitFor(() => Encoded(a)));
            using (var keys = new Keyboard())
            {
                // KeyWait blocks reading console lines, so it runs on a task while Keyboard
                // supplies the input.
                var wait = Task.Run(() => _server.KeyWait());
                keys.Type("info", "delete");
                // The delete command clears the cached encode.
                Assert.True(Work.WaitFor(() => !Directory.Exists(Cache(a)), 10));
                File.Copy(Path.Combine(_mediaDir, "drama", "news 01.mp4"), Path.Combine(_mediaDir, "drama", "late 03.mp4"));
                keys.Type("check");
                // The check command rescans and reports that the index was updated; the output is
                // shown if the wait fails.
                Assert.True(Work.WaitFor(() => keys.Output.Contains("インデックスを更新しました"), 20), keys.Output);
                keys.Type("exit");
                // The exit command ends KeyWait.
                Assert.True(Work.WaitFor(() => wait.IsCompleted, 10));
                // "Disk " comes from the info command's output.
                Assert.Contains("Disk ", keys.Output);
            }
            // The index updated by check now lists the program that was added.
            Assert.Contains("pr=late%2003", Page("/any.dir"));
        }
    }
}
