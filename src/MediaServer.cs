/*
 * Serves a media library over HTTP. It indexes files under the configured media directories into a
 * list of records, which is saved as a compressed XML log. Requests ending in ".dir" get paged
 * listing pages and requests ending in ".video" get player pages, and a chosen file is turned into
 * an HLS playlist and segments with ffmpeg in a cache directory named by the record's Guid. Start
 * reads the index, re-registers existing caches, builds the first pages and starts thumbnail
 * generation, all on one background task, before entering the request loop; an optional WebSocket
 * on a second port reports encoding progress. Listing state (filter key and value, page index,
 * page chunks) lives in fields shared by all requests, so each listing request moves on to the
 * next page of the last filter. _existsList records which cache directories exist, oldest first,
 * and is used to limit how many are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
namespace norleRen
{
    using System.Diagnostics;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using ojo3Archiver;
    using ojo3Utility.Apps;
    using ojo3Utility.Collections;
    using ojo3Utility.Common;
    using ojo3Utility.Common.Data;
    using ojo3Utility.Global;
    using ojo3Utility.Items;
    using ojo3Utility.Net;
    using ojo3Utility.Pictures;
    using ojo3Utility.Tasks;
	public class MediaServer : NorleRen
	{
        #region MemberVariables

        /// <summary>
        /// Holds the settings that Initialize_Core copies into the fields below; Load reloads this
        /// object and then copies them again.
        /// </summary>
        protected MediaServerConfigure serverConfigure = new MediaServerConfigure();

        private string _mediaDirectory;
        private int _displayCount;
        private bool _saveMode;
        /// <summary>
        /// Upper bound on cache directories kept outside save mode; InitializeStreaming removes the
        /// oldest entries once it is reached.
        /// </summary>
        private int _cacheCount;
        /// <summary>
        /// Once _threadCountInternal reaches this value, a new stream kills running "Encode"
        /// processes before it starts.
        /// </summary>
        private int _threadCount;
        private string _thumbnailExtension;
        private int _thumbnailWidth;
        /// <summary>
        /// Thumbnail capture offset in seconds; files shorter than this are captured at half their
        /// duration instead.
        /// </summary>
        private int _capturePosition;
        private bool _useGpu;
        /// <summary>
        /// The WebSocket is only started when this differs from the HTTP port.
        /// </summary>
        private int _socketPort;
        private WebSocket _webSocket;
        private string _cacheDirectory;
        private string _thumbNailDirectory;
        private string _soundThumbNail;
        /// <summary>
        /// _dir is the full listing template, and _dirBody is the start/end comment region cut out
        /// of it, which is returned alone for continuation requests.
        /// </summary>
        private string _dir;
        private string _dirBody;
        private string _video;
        private string _audioFormats;
        /// <summary>
        /// Template lines by index: 0 listing item, 1 series item, 2 tag option, 3 program option,
        /// 4 summary row.
        /// </summary>
        private List<string> _li;
        /// <summary>
        /// Index 0 holds the encode arguments; indices 1 to 3 are the thumbnail attempts, tried in
        /// that order.
        /// </summary>
        private List<string> _ffmpegOptions;
        /// <summary>
        /// Number of streaming tasks currently inside Encode; it is raised before the encode and
        /// lowered after it.
        /// </summary>
        private int _threadCountInternal;

        // 並列処理
        private Task _taskStreaming;
        /// <summary>
        /// Created on demand by Streaming and disposed after each streaming task and in Stop and
        /// Dispose.
        /// </summary>
        private CancellationTokenSource _ctsStreaming;

        /// <summary>
        /// Short query keys: "tg" filters by tag, "pr" by program name, "p" is the page key, and
        /// the value "all" means no filter.
        /// </summary>
        private static readonly string _tg = "tg";
        private static readonly string _pr = "pr";
        private static readonly string _page = "p";
        private static readonly string _all = "all";

        /// <summary>
        /// Guids of records whose cache directory exists, oldest first; eviction removes from the
        /// front.
        /// </summary>
        private readonly List<string> _existsList = new List<string>();

        private readonly string _m3u8 = "video.m3u8";
        private readonly string _videoPage = "/view.video";
        /// <summary>
        /// Persisted index. Deleting it makes the next ReadFileList do a full scan.
        /// </summary>
        private readonly string _archivesLog = Settings.GetLogPath("archives.zip");

        private readonly Regex _regexGuid = new Regex(@"^[A-Fa-f0-9]{8}-([A-Fa-f0-9]{4}-){3}[A-Fa-f0-9]{12}$");
        /// <summary>
        /// A query made only of 13 digits asks for the next block of the current listing rather
        /// than a new filter.
        /// </summary>
        private readonly Regex _regexTime = new Regex(@"^\d{13}$");
        private readonly Regex _regexVp = new Regex(@"vp", RegexOptions.IgnoreCase);
        /// <summary>
        /// Output patterns that mark a thumbnail attempt as failed, which sends GenerateThumbNail
        /// on to the next template.
        /// </summary>
        private readonly Regex _regexFFMPEGFailed = new Regex(@"invalid\x20data\x20found|conversion\x20failed|output\x20file\x20is\x20empty|moov\x20atom\x20not\x20found|failed\x20setup\x20for\x20format\x20cuda", RegexOptions.IgnoreCase);

        /// <summary>
        /// Filter used for the current pages; when a request brings a different pair, the pages are
        /// rebuilt and paging restarts.
        /// </summary>
        private string _currentKey;
        private string _currentValue;

        /// <summary>
        /// Set only for program-name filters; it makes Chunk sort by extension and then file name
        /// instead of shuffling.
        /// </summary>
        private bool _needsSort;
        private bool _needReload;
        /// <summary>
        /// True while ReadFileList builds the index; DIR and VideoRequest answer with an error
        /// during that time.
        /// </summary>
        private bool _fileReadTaskRun;

        private string _codec = "libx264";
        private string _ffmpeg = Path.Combine(SystemPath.Binary, "ffmpeg.exe");
        /// <summary>
        /// Extensions read from audio.txt. These files are encoded with "-vn" and get the
        /// placeholder image as their thumbnail.
        /// </summary>
        private string[] _nonVideoCodec = new string[] { };
        /// <summary>
        /// Starts at -1 so that the first DIR call advances to page 0.
        /// </summary>
        private int _curentIndex = -1;

        private List<List<RecordItem>> _chunks = new List<List<RecordItem>>();
        private List<RecordItem> _archivesList = new List<RecordItem>();
        /// <summary>
        /// Maps query keys to RecordItem property names, which Chunk looks up by reflection.
        /// </summary>
        private readonly Dictionary<string, string> _argsKey = new Dictionary<string, string> { { "tg", nameof(RecordItem.Tag) }, { "pr", nameof(RecordItem.ProgramName) }, { "p", "page" } };
        /// <summary>
        /// Any query key outside this list is rejected by DirectoryRequest.
        /// </summary>
        private readonly List<string> _allowQueries = new List<string> { _tg, _pr, _page, "delete", "reload", "search" };
        /// <summary>
        /// While this file exists, thumbnail generation is skipped and a full rescan leaves the
        /// cache and thumbnail directories alone; a finished thumbnail run creates it.
        /// </summary>
        private readonly string _ignoreThumbNail = Path.Combine(SystemPath.Current, "ignore.txt");
        #endregion

        #region ほにゃららメソッド

        /// <summary>
        /// Registers the console commands and maps ".dir" and ".video" to HTML, so both virtual
        /// extensions are answered by Response below.
        /// </summary>
        public MediaServer()
        {
            Initialize();

            commands.Add("delete", "キャッシュディレクトリのクリア");
            commands.Add("check", "ファイルインデックスの更新チェック");

            RegistMime(".dir", "text/html");
            RegistMime(".video", "text/html");
        }

        protected override void Initialize()
        {
            base.Initialize();
            Initialize_Core();
        }

        /// <summary>
        /// Copies the configuration into fields. The ffmpeg path defaults to BinPath and is
        /// replaced by the environment lookup when _useEnvPath is set; with GPU enabled, the GPU
        /// codec is used if FFMPEG.LoadGpu succeeds and the CPU codec otherwise.
        /// </summary>
        private void Initialize_Core()
        {
            _mediaDirectory = serverConfigure.MediaDirectory;
            _displayCount = serverConfigure.DisplayCount;
            _saveMode = serverConfigure.SaveMode;
            _cacheCount = serverConfigure.CacheCount;
            _threadCount = serverConfigure.ThreadCount;
            _thumbnailExtension = serverConfigure.ThumbnailExtension;
            _thumbnailWidth = serverConfigure.ThumbnailWidth;
            _capturePosition = serverConfigure.CapturePosition;
            _useGpu = serverConfigure.UseGpu;
            _socketPort = serverConfigure.SocketPort;
            _ffmpeg = Path.Combine(serverConfigure.BinPath, "ffmpeg.exe");

            if (_useEnvPath)
            {
                FFMPEG.LoadEnvironment();
                _ffmpeg = FFMPEG.FFmpeg;
            }

            if (_useGpu)
            {
                _codec = FFMPEG.LoadGpu() ? FFMPEG.CodecGpu : FFMPEG.CodecCpu;
            }
        }

        /// <summary>
        /// Runs the base load and reloads the configuration, then copies the values into fields
        /// again; returns whether the configuration loaded.
        /// </summary>
        public override bool Load()
        {
            base.Load();

            var loded = serverConfigure.Load();
            Info($"Settings Load. => {loded}", LineFeed.Both, ConsoleColor.Magenta);
            Initialize_Core();

            return loded;
        }

        public static MediaServerConfigure LoadConfigure()
        {
            MediaServerConfigure setting = new MediaServerConfigure();
            setting.Load();
            return setting;
        }
        public static void SaveConfigure(MediaServerConfigure setting)
        {
            setting.Save();
        }

        /// <summary>
        /// Fails when no media directory is configured or when ffmpeg is missing at the resolved
        /// path, so the server does not start without them.
        /// </summary>
        protected override bool CheckEnvironment()
        {
            if (!base.CheckEnvironment()) return false;

            if (string.IsNullOrEmpty(_mediaDirectory))
            {
                Info("メディアディレクトリがありません.", LineFeed.Front, color: ConsoleColor.Yellow);
                return false;
            }

            if (!File.Exists(_ffmpeg))
            {
                Info($"HLS配信のための[ ffmpeg.exe ]が見つかりません.,{_ffmpeg} に設置するか、OSの環境変数に追加してください.", LineFeed.Front, color: ConsoleColor.Yellow);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The index must be read before existing caches are detected and the first pages are
        /// built. GenerateThumbNailTask is started without being awaited, so the request loop
        /// begins while thumbnails are still being made.
        /// </summary>
        public override bool Start()
        {
            if (!base.Start()) return false;

            _httpTask = Task.Run(async () =>
            {
                await ReadFileList();

                if (_archivesList.Count > 0)
                {
                    _existsList.Clear();
                    // Cache directories left from an earlier run are registered again, so their
                    // records count as cached and link without the socket prefix.
                    _existsList.AddRange(_archivesList.Where(f => Directory.Exists(GetCacheDirectory(f.Guid))).Select(f => f.Guid));

                    _currentKey = default;
                    _currentValue = default;
                    _curentIndex = -1;
                    // With no key or value, Chunk applies no filter and shuffles the records into
                    // pages.
                    _chunks = Chunk();

                    GenerateThumbNailTask();
                }

                await Request();

            }, _cancelToken);

            // websocket
            if (_socketPort != _port)
            {
                // The WebSocket runs only when it has its own port; after it starts, Loaded is
                // polled in a loop for as long as the server listens.
                _webSocket = new WebSocket(_ipAddress, _socketPort);

                if (_webSocket.Start())
                {
                    Task.Run(async () =>
                    {
                        while (IsListening) await Loaded();

                    }, _cancelToken);
                }
            }

            return true;
        }

        /// <summary>
        /// Each template load adds to errCount. The derived fields (body region, audio list,
        /// directories, placeholder image) are only set when every template loaded.
        /// </summary>
        protected override bool CheckTemplate()
        {
            int errCount = default;
            if (!base.CheckTemplate())
            {
                errCount++;
            }

            errCount += CheckTemplate(Path.Combine(_documentRoot, "inc", "dir.html"), out _dir);
            errCount += CheckTemplate(Path.Combine(_documentRoot, "inc", "li.html"), out _li, 5);
            errCount += CheckTemplate(Path.Combine(_documentRoot, "inc", "video.html"), out _video);
            errCount += CheckTemplate(Path.Combine(_documentRoot, "inc", "ffmpeg.txt"), out _ffmpegOptions, 2);
            errCount += CheckTemplate(Path.Combine(_documentRoot, "inc", "audio.txt"), out _audioFormats);

            if (errCount == 0)
            {
                // Captures the whole region from "<!-- start" to "end -->", markers included,
                // across lines because of Singleline.
                var match = Regex.Match(_dir, @"(?<SOURCE><!--\x20?start\x20?.*?\x20?end\x20?-->)", RegexOptions.Singleline);
                if (match.Success)
                {
                    _dirBody = match.Result("${SOURCE}");
                }

                // audio.txt holds one comma-separated line, which is split into the extension list
                // used by Encode and GenerateThumbNailTask.
                _nonVideoCodec = _audioFormats.Trim().Split(',');
                _cacheDirectory = Path.Combine(_documentRoot, "ts");
                _thumbNailDirectory = Path.Combine(_documentRoot, "thumbnail");

                var d = Path.Combine(_documentRoot, "global", "images", "dummy.png");
                // The placeholder image is used only if dummy.png exists; without it, audio
                // records get no thumbnail.
                if (File.Exists(d)) _soundThumbNail = d;


                foreach (var item in _mediaDirectory.Split(','))
                {
                    Info($"MediaDirectory => {item}");
                }
            }

            return errCount == 0;
        }

        /// <summary>
        /// Handles console commands. "delete" clears all caches on a background task and holds
        /// _processing while it runs. Returns false for exit commands so the input loop stops.
        /// </summary>
        protected override bool Input()
        {
            if (!base.Input()) return false;

            switch (_command)
            {
                case "delete":

                    Task.Run(() =>
                    {
                        Info("キャッシュディレクトリを削除しています.", LineFeed.Front, color: ConsoleColor.Yellow);
                        _processing = true;
                        _existsList.Clear();
                        IO.DirectoryClear(_cacheDirectory);
                        _processing = false;
                        Info("キャッシュディレクトリを削除しました.", LineFeed.None, color: ConsoleColor.Yellow);
                    });
                    break;

                case "info":

                    Info(SystemInfo.GetDiskInfo(_cacheDirectory), LineFeed.None, color: ConsoleColor.Yellow);
                    break;

                case "check":

                    DifferenceCheck();
                    break;
                default:
                    break;
            }

            return !_exitCommand.Contains(_command);
        }

        /// <summary>
        /// The index is only saved on a real stop, not on a reboot.
        /// </summary>
        public override void Stop(bool reboot = false)
        {
            if (!reboot)
            {
                SaveFileList();
            }

            _webSocket?.Close();
            UTask.Dispose(ref _taskStreaming, ref _ctsStreaming);
            base.Stop(reboot);
        }

        /// <summary>
        /// Routes on the resolved extension. Only ".dir" and ".video" build content here; every
        /// other request is served by the base class. Content is sent and logged only when
        /// non-empty, because the delete and reload handlers send their own replies and return
        /// empty arrays.
        /// </summary>
        protected override async Task Response(HttpContext context)
        {
            if (!IsListening) return;
            if (!context.IsConnected) return;

            try
            {
                HttpRequest request = context.Request;
                using (HttpResponce response = context.Response)
                {
                    var content = new byte[] { };
                    var url = new Ojo3Url(request.Url);

                    string localPath = GetLocalPath(url, out _);
                    string extension = GetExtension(localPath, url);

                    response.ContentType = GetContentType(extension);
                    response.Content = localPath;

                    switch (extension)
                    {
                        case ".dir":
                            content = await DirectoryRequest(context, url);
                            break;

                        case ".video":
                            content = VideoRequest(context, url);
                            break;

                        default:
                            await base.Response(context);
                            break;
                    }

                    if (content.Length != 0)
                    {
                        response.Send(content);
                        Logging(context, request, response);
                    }
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
            }
        }

        /// <summary>
        /// The first path segment decides when it ends in ".dir". For example, "/list.dir/3"
        /// resolves to ".dir" here, while Path.GetExtension on the whole path would return an empty
        /// string.
        /// </summary>
        private string GetExtension(string path, Ojo3Url url)
        {
            // GetContentType
            if (url.Pathes.Count > 0)
            {
                if (url.Pathes[0].EndsWith(".dir"))
                {
                    path = url.Pathes[0];
                }
            }

            return Path.GetExtension(path);
        }

        /// <summary>
        /// A null guid gives an empty path, so Directory.Exists checks on it return false.
        /// </summary>
        private string GetCacheDirectory(string guid)
        {
            if (guid == null) return string.Empty;

            return Path.Combine(_cacheDirectory, guid);
        }

        /// <summary>
        /// Turns the query into a filter. "pr" takes precedence over "tg", and any other single key
        /// is used as given. Delete and reload are answered here; otherwise the filter is compared
        /// with the previous one to decide whether to rebuild the pages.
        /// </summary>
        private async Task<byte[]> DirectoryRequest(HttpContext context, Ojo3Url url)
        {
            string key = default;
            string value = default;
            _needsSort = false;

            // 13桁の時刻だけのクエリは今の一覧の続きのブロックを返す
            if (_regexTime.IsMatch(url.Query))
            {
                // A continuation keeps the existing chunks; DIR only moves on to the next page.
                _needReload = false;
                return DIR(context, url);
            }

            Dictionary<string, string> args = url.ParseArgs();
            if (args.Count > 0)
            {
                if (!args.Keys.All(a => _allowQueries.Contains(a))) return Error(context, "許可されていません.");

                if (args.ContainsKey(_pr) && args[_pr] != _all)
                {
                    _needsSort = true;
                    key = _argsKey[_pr];
                    value = args[_pr];
                }
                else if (args.ContainsKey(_tg) && args[_tg] != _all)
                {
                    key = _argsKey[_tg];
                    value = args[_tg];
                }
                else
                {
                    // Used when neither filter is given, for example "?delete=<guid>", which gives
                    // key "delete" and the Guid as value.
                    var q = args.FirstOrDefault();
                    key = q.Key;
                    value = q.Value;
                }
            }

            switch (key)
            {
                case "delete":

                    DeleteRequest(context, value);
                    return new byte[] { };

                case "reload":

                    await ReloadRequest(context);
                    return new byte[] { };

                case "search":

                    return Error(context, "検索画面の実装.");
            }

            // Repeating the same filter does not reload, so the page index keeps advancing; a new
            // filter resets it to -1, so DIR shows page 0.
            _needReload = key != _currentKey || value != _currentValue;
            _currentKey = key;
            _currentValue = value;

            if (_needReload) _curentIndex = -1;

            return DIR(context, url);
        }

        /// <summary>
        /// Deletes a cache directory only if its Guid is tracked in _existsList; otherwise it
        /// replies with a failure message.
        /// </summary>
        private void DeleteRequest(HttpContext context, string value)
        {
            // 指定したキャッシュを削除する
            string ret;
            if (_existsList.Remove(value))
            {
                IO.DirectoryDispose(GetCacheDirectory(value));
                ret = "キャッシュを削除しました.";
            }
            else
            {
                ret = "キャッシュを削除できません.";
            }
            context.Response.Send(_encoding.GetBytes(ret));
        }

        /// <summary>
        /// Deleting the log first makes ReadFileList fall through to a full scan instead of reading
        /// the old index.
        /// </summary>
        private async Task ReloadRequest(HttpContext context)
        {
            // ファイルリストの再読み込み
            if (File.Exists(_archivesLog)) File.Delete(_archivesLog);
            await ReadFileList();
            var ret = _encoding.GetBytes("インデックスファイルをリロードしました.");
            context.Response.Send(ret);
        }

        /// <summary>
        /// Builds one page of the current listing. The page index wraps around: with 3 chunks, an
        /// index of 2 becomes 0 on the next call.
        /// </summary>
        private byte[] DIR(HttpContext context, Ojo3Url url)
        {
            if (_fileReadTaskRun) return Error(context, "ファイルインデックスを生成中です.,しばらくお待ち下さい.", HttpStatusCode.InternalServerError);

            // Rebuilding here resets the order; in the unsorted case the records are shuffled
            // again.
            if (_needReload) _chunks = Chunk(_currentKey, _currentValue);

            if (_chunks.Count == 0) return Error(context, "ファイルリストがありませんでした.");

            //インデックスをずらす
            _curentIndex = _curentIndex + 1 < _chunks.Count ? _curentIndex + 1 : 0;

            // 検索対象ファイルの取得
            List<RecordItem> currentItems = _chunks[_curentIndex];

            if (currentItems.Count == 0) return Error(context, "指定されたファイルは存在しません.");

            // Continuation requests get only the body fragment, with items and cached entries but
            // no header, footer or combo boxes.
            var isVideo = _regexTime.IsMatch(url.Query);

            string block;

            if (isVideo)
            {
                if (_dirBody == null) throw new Exception("_dirBody がnullです.");
                block = _dirBody;
            }
            else
            {
                // The socket host is made by removing the HTTP port text from _prefix and
                // appending the socket port.
                block = _dir.Replace("$SocketHost", $"{_prefix.Replace($"{_port}", "")}{_socketPort}");
            }

            var object_list = new List<object>();

            // 一覧
            object_list.AddRange(currentItems
                .ReplaceProperties(_li[0])
                .Select(s => s
                .Replace("$VideoPage", _videoPage)
                .Replace("$ThumbnailExtension", _thumbnailExtension)));

            block = block.Replace("$List", UString.Combine(object_list, Const.CRLF));

            if (!isVideo)
            {
                // コンボボックスを作る, タグ
                var cmb = GetComboBox(_li[2], null);

                object_list.Clear();
                object_list.AddRange(cmb);

                block = block.Replace("$Tags", UString.Combine(object_list, Const.CRLF));

                // プログラム名
                cmb = GetComboBox(_li[3], "$ProgramName");

                object_list.Clear();
                object_list.AddRange(cmb);

                block = block.Replace("$Programs", UString.Combine(object_list, Const.CRLF));
            }

            // キャッシュリスト
            object_list.Clear();
            if (_existsList.Count > 0)
            {
                var existsItems = new List<RecordItem>();

                // Cached entries are listed in eviction order, oldest first, by looking up each
                // tracked Guid in the index.
                existsItems.AddRange(_existsList
                    .Select(e => _archivesList
                    .Find(f => e == f.Guid)));

                object_list.AddRange(existsItems
                    .ReplaceProperties(_li[0])
                    .Select(s => s
                    .Replace("$VideoPage", _videoPage)
                    .Replace("$ThumbnailExtension", _thumbnailExtension)));
            }

            var pages = new List<object> { block.Replace("$Cached", UString.Combine(object_list, Const.CRLF)) };

            if (!isVideo)
            {
                // Previous and next links use chunk indices and are empty at the first and last
                // page.
                string prevPath = ((_curentIndex - 1) >= 0) ? $"{_videoPage}/{_curentIndex - 1}" : string.Empty;
                string nextPath = ((_curentIndex + 1) < _chunks.Count) ? $"{_videoPage}/{_curentIndex + 1}" : string.Empty;

                pages.Insert(0, Header("list.", prevPath, nextPath));
                pages.Add(Footer());
            }

            return _encoding.GetBytes(UString.Combine(pages));
        }

        /// <summary>
        /// Makes one option per tag (key null) or per program name, ordered by that name, with the
        /// group size as $TotalCount. When key is null, the program-name replacements look for the
        /// literal text "NULL".
        /// </summary>
        private IEnumerable<string> GetComboBox(string li, string key)
        {
            return _archivesList
               .GroupBy(f => key == null ? f.Tag : f.ProgramName)
               .Select(f => new { Item = f.First(), Count = f.Count() })
               .OrderBy(f => key == null ? f.Item.Tag : f.Item.ProgramName)
               .Select(f => f.Item.ReplaceProperty(li)
               .Replace("$EscapedTag", UWeb.UrlEncode(f.Item.Tag))
               .Replace(key ?? "NULL", f.Item.ProgramName)
               .Replace(key != null ? "$EscapedProgramName" : "NULL", UWeb.UrlEncode(f.Item.ProgramName))
               .Replace("$TotalCount", string.Format("{0}", f.Count)));
        }

        /// <summary>
        /// Starts Streaming without awaiting it, so the player page is returned at once while the
        /// encode runs in the background.
        /// </summary>
        private byte[] VideoRequest(HttpContext context, Ojo3Url url)
        {
            // ファイルリストがnullの場合にビジュアル的なメッセージを出す
            if (_fileReadTaskRun)
            {
                return Error(context, "ファイルインデックスを生成中です.,しばらくお待ち下さい.", HttpStatusCode.InternalServerError);
            }

            RecordItem currentItem = Check(context, url);

            if (currentItem == null) return new byte[] { };

            Streaming(context, currentItem);

            return VIDEO(context, currentItem);
        }

        /// <summary>
        /// The query must be a GUID. A record is accepted if its cache directory exists or its
        /// source file exists; an unknown Guid yields a null item, both checks fail, and an error
        /// is returned.
        /// </summary>
        private RecordItem Check(HttpContext context, Ojo3Url url)
        {
            string guid = string.Empty;

            if (_regexGuid.IsMatch(url.Query))
            {
                guid = UWeb.UrlDecode(url.Query);
            }
            else
            {
                Error(context, "IDがありません.");
                return null;
            }

            RecordItem item = _archivesList.Find(f => f.Guid == guid);

            if (!Directory.Exists(GetCacheDirectory(item?.Guid)))
            {
                if (!File.Exists(item?.FullName))
                {
                    Error(context, "動画ファイルがありません.");
                    return null;
                }
            }

            // item is non-null here, because a null item fails both existence checks above.
            // Offline marks a file found corrupt earlier.
            if (item.Attributes == FileAttributes.Offline)
            {
                Error(context, "ファイル破損によりエンコードに失敗したファイルです.,"+item.FullName);
                return null;
            }

            return item;
        }

        /// <summary>
        /// Builds the player page. Duration is computed once and kept on the record, the summary
        /// lists all public properties, and the side list shows the record's series, or three
        /// random related items when it has none.
        /// </summary>
        private byte[] VIDEO(HttpContext context, RecordItem ri)
        {
            context.Response.ContentType = GetContentType(".html");

            ri.Duration = ri.Duration ?? IO.GetDuration(ri.FullName);
            ri.IsPlay = true;

            var summary = UString.Combine(ri.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => _li[4].Replace("$Description", p.GetPropDescription() ?? p.Name).Replace("$Value", string.Format("{0}", p.GetValue(ri)))));

            // 在庫表示 
            var rs = _archivesList.Where(f => HasSeries(f, ri)).ToList();
            IEnumerable<string> series;
            if (rs.Count > 0)
            {
                series = rs.OrderByThenBy(f => f.Extension, f => f.FileName)
                    .ReplaceProperties(_li[1])
                    .Select(s => s.Replace("$VideoPage", _videoPage).Replace("$ThumbnailExtension", _thumbnailExtension));
            }
            else
            {
                series = _archivesList.GetRelationItem(ri, nameof(ri.ProgramName)).GetRandom().Take(3)
                    .ReplaceProperties(_li[1])
                    .Select(s => s.Replace("$VideoPage", _videoPage)).Select(s => s.Replace("$ThumbnailExtension", _thumbnailExtension));
            }

            // A cached record gets an empty prefix, so the playlist loads from this server;
            // otherwise the page points at the socket host.
            string prefix = !_existsList.Contains(ri.Guid) ? $"{_scheme}://{_host}:{_socketPort}/" : string.Empty;

            var c1 = ri.ReplaceProperty(_video);
            var c2 = c1.Replace("$Prefix", prefix);
            var c3 = c2.Replace("$Playlist", $"/ts/{ri.Guid}/{_m3u8}");
            var c4 = c3.Replace("$Sumally", summary);
            var c5 = c4.Replace("$ThumbnailExtension", _thumbnailExtension);
            var c6 = c5.Replace("$Series", UString.Combine(series, Const.CRLF));

            var body = c6;

            // 前動画 次動画
            int i = rs.IndexOf(ri);
            string prevPath = ((i - 1) >= 0) ? $"{_videoPage}?{rs[i - 1].Guid}" : string.Empty;
            string nextPath = ((i + 1) < rs.Count) ? $"{_videoPage}?{rs[i + 1].Guid}" : string.Empty;

            // body
            var bodys = new List<string>
            {
                Header(ri.Name, prevPath, nextPath),
                body,
                Footer(),
            };

            return _encoding.GetBytes(UString.Combine(bodys));
        }

        /// <summary>
        /// Compares sub-program names when item1 has no series flag and program names when it has
        /// one; an empty name never matches.
        /// </summary>
        private static bool HasSeries(RecordItem item1, RecordItem item2)
        {
            if (!item1.HasSeries)
            {
                if (string.IsNullOrEmpty(item1.SubProgramName)) return false;
                return item1.SubProgramName == item2.SubProgramName;
            }
            else
            {
                if (string.IsNullOrEmpty(item1.ProgramName)) return false;
                return item1.ProgramName == item2.ProgramName;
            }
        }

        /// <summary>
        /// Returns early when a cache directory already exists, the source is missing or the file
        /// is corrupt. Otherwise it evicts old caches, encodes, and either registers the Guid and
        /// notifies the client, or removes the partial directory.
        /// </summary>
        private async Task Streaming(HttpContext context, RecordItem ri)
        {
            if (!Check(context, ri)) return;

            if (_ctsStreaming == null) _ctsStreaming = new CancellationTokenSource();

            _taskStreaming = Task.Run(async () =>
            {
                // In save mode, or when the limit of running encodes is reached, running "Encode"
                // processes are killed first, with a short pause afterwards.
                if (_saveMode || _threadCountInternal >= _threadCount)
                {
                    if (_taskStreaming?.Status != TaskStatus.RanToCompletion)
                    {
                        Command.CurrentProcessKill("Encode");
                        await Task.Delay(100);
                    }
                }

                InitializeStreaming();

                _threadCountInternal++;
                if (Encode(ri))
                {
                    if (!_existsList.Contains(ri.Guid)) _existsList.Add(ri.Guid);

                    _webSocket?.Nortify("キャッシュファイルの生成が終わりました.", context.Request.RemoteEndPoint, ri.Guid, true);
                    Info($"キャッシュファイルの生成が終わりました.\n\t => {ri.Name}", LineFeed.Front, color: ConsoleColor.Yellow);
                }
                else
                {
                    IO.DirectoryDispose(GetCacheDirectory(ri.Guid));
                    Info($"エンコードを中止しました.\n\t => {ri.Name}", LineFeed.Both, color: ConsoleColor.Red);
                }
                _threadCountInternal--;

            }, _ctsStreaming.Token);

            await _taskStreaming;
            UTask.Dispose(ref _taskStreaming, ref _ctsStreaming);
        }

        /// <summary>
        /// Save mode keeps no caches at all. Otherwise it removes the oldest entries to leave room
        /// for one more: with a limit of 5 and 5 tracked, n is 1; with 7 tracked, n is 3 and 4
        /// remain.
        /// </summary>
        private void InitializeStreaming()
        {
            if (_saveMode)
            {
                _existsList.Clear();
                IO.DirectoryClear(_cacheDirectory);
            }
            else
            {
                if (_existsList.Count >= _cacheCount)
                {
                    var n = _existsList.Count - _cacheCount + 1;
                    _existsList.GetRange(0, n).ForEach(e => IO.DirectoryDispose(GetCacheDirectory(e)));
                    _existsList.RemoveRange(0, n);
                }
            }
        }

        /// <summary>
        /// Returns false when a cache directory exists, so an existing or running encode is not
        /// started again. A missing source removes the record; a corrupt one is marked Offline,
        /// which Chunk and thumbnail generation skip.
        /// </summary>
        private bool Check(HttpContext context, RecordItem ri)
        {
            if (Directory.Exists(GetCacheDirectory(ri.Guid)))
            {
                return false;
            }

            if (!File.Exists(ri.FullName))
            {
                _archivesList.Remove(ri);
                Error(context, "指定されたファイルは存在しません.");
                return false;
            }

            // 破損ファイルのチェック
            if (!FFMPEG.CheckFile(ri.FullName))
            {
                ri.Attributes = FileAttributes.Offline;
                Error(context, "ファイルが破損しているためエンコード出来ません.,"+ri.FullName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The cache folder and an empty playlist are created before ffmpeg runs, so the playlist
        /// path exists from the start. Success means Command.Run returned a non-empty string.
        /// </summary>
        private bool Encode(RecordItem ri)
        {
            string folder = GetCacheDirectory(ri.Guid);

            // フォルダがない場合に生成する
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // playlist.m3u8を先に生成する
            string playlist = Path.Combine(folder, _m3u8);
            Log.Touch(playlist);

            // コーデック取得
            string codec = _nonVideoCodec.Contains(ri.Extension) ? "-vn" : "-c:v " + TryCodec(ri);

            var optionString = _ffmpegOptions[0].Replace("$Codec", codec)
                .Replace("$filepath", ri.FullName)
                .Replace("$directory", folder)
                .Replace("$playlist", _m3u8).Trim();

            var ret = Command.Run(_ffmpeg, optionString, ProcessPriorityClass.Normal, "Encode");

            var result = ret != string.Empty;

            return result;
        }

        /// <summary>
        /// Uses stream copy only when the level parses to a positive number, the codec name does
        /// not contain "vp" and the file has exactly 2 streams. For example, level "40", codec
        /// "h264" and 2 streams give "copy"; "vp9" keeps _codec.
        /// </summary>
        private string TryCodec(RecordItem ri)
        {
            string codec = _codec;
            string level = FFMPEG.GetProperty(ri.FullName, "level");
            string codecName = FFMPEG.GetProperty(ri.FullName, "codec_name");
            int streamCount = FFMPEG.GetStreamsCount(ri.FullName);

            if (int.TryParse(level, out int levelValue))
            {
                if (!_regexVp.IsMatch(codecName) && streamCount == 2 && levelValue > 0)
                {
                    codec = "copy";
                }
            }

            // Keeps the probe values and the chosen codec on the record; this Debug value is among
            // the public properties that VIDEO can show.
            ri.Debug = level + ", " + codecName + ", " + codec;
            return codec;
        }

        /// <summary>
        /// Skipped while the marker file exists. Audio records receive a copy of the placeholder
        /// image, and video records without a thumbnail are processed in parallel on a quarter of
        /// the cores, at least 1 (8 cores give 2). Afterwards the marker file is created.
        /// </summary>
        private async Task GenerateThumbNailTask()
        {
            if (File.Exists(_ignoreThumbNail)) return;

            if (!Directory.Exists(_thumbNailDirectory)) Directory.CreateDirectory(_thumbNailDirectory);

            using (var task = Task.Run(() =>
            {
                // Offline records and audio extensions are excluded, as are records whose
                // thumbnail file already exists.
                var list = _archivesList.Where(f => f.Attributes != FileAttributes.Offline && !_nonVideoCodec.Contains(f.Extension)
                 && !File.Exists(Path.Combine(_thumbNailDirectory, f.Guid + _thumbnailExtension))).ToList();

                var sounds = _archivesList.Where(f => !File.Exists(Path.Combine(_thumbNailDirectory, f.Guid + _thumbnailExtension))
                 && _nonVideoCodec.Contains(f.Extension)).ToList();

                if (list.Count == 0 && sounds.Count == 0) return;

                if (sounds.Count > 0 && _soundThumbNail != null)
                {
                    sounds.ForEach(f =>
                    {
                        string outThumb = Path.Combine(_thumbNailDirectory, f.Guid + _thumbnailExtension);
                        if (!File.Exists(outThumb))
                        {
                            File.Copy(_soundThumbNail, outThumb);
                        }
                    });
                }

                Info($"サムネイル画像の生成を開始します. => {StopWatch.Start().StartTime} ({list.Count}個)", LineFeed.Front, color: ConsoleColor.Yellow);

                // スレッドオプションを準備
                var options = new ParallelOptions() { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 4), CancellationToken = _cancelToken };

                Parallel.ForEach(list.OrderBy(f => f.FullName), options, async (f) =>
                {
                    GenerateThumbNail(f);
                    await Task.Delay(500);
                });

                if (!File.Exists(_ignoreThumbNail)) Log.Touch(_ignoreThumbNail);

                Info($"サムネイル画像の生成が完了しました. => {StopWatch.Stop()}", LineFeed.Front, color: ConsoleColor.Yellow);

            }, _cancelToken))
            {
                await task;
            }
        }

        /// <summary>
        /// Captures one frame. The integer part of the duration is used: "12.345" gives 12, which
        /// with a capture position of 30 becomes 6, while 100 stays at 30. An empty duration means
        /// position 0, and an unparseable one means no thumbnail.
        /// </summary>
        private void GenerateThumbNail(RecordItem ri)
        {
            // A file that fails the check is marked Offline, which keeps it out of listings and
            // later thumbnail runs.
            if (!FFMPEG.CheckFile(ri.FullName, false))
            {
                ri.Attributes = FileAttributes.Offline;
                System.Console.WriteLine("破損ファイル => " + ri.FullName);
                return;
            }

            var argsTemplate = _ffmpegOptions;

            int sec = 0;
            string seconds = FFMPEG.GetProperty(ri.FullName, "duration");

            if (!string.IsNullOrEmpty(seconds))
            {
                seconds = Regex.Match(seconds, @"^(\d+)\.?").Groups[1].Value;

                if (!int.TryParse(seconds, out sec)) return;

                sec = (sec < _capturePosition) ? sec / 2 : _capturePosition;
            }


            string args = GenerateOptions(ri, argsTemplate[1], sec);
            string ret = Command.Run(_ffmpeg, args, ProcessPriorityClass.Normal, "GenerateThumbNail");

            // Falls back to the second and then the third template; both retries run at Idle
            // priority.
            if (_regexFFMPEGFailed.IsMatch(ret))
            {
                args = GenerateOptions(ri, argsTemplate[2], sec);
                ret = Command.Run(_ffmpeg, args, ProcessPriorityClass.Idle, "GenerateThumbNail");

                if (_regexFFMPEGFailed.IsMatch(ret))
                {
                    args = GenerateOptions(ri, argsTemplate[3], sec);
                    Command.Run(_ffmpeg, args, ProcessPriorityClass.Idle, "GenerateThumbNail");
                }
            }

            string outClipBoard = Path.Combine(_thumbNailDirectory, ri.Guid + _thumbnailExtension);
            // Resizes only when one of the attempts produced the file.
            if (File.Exists(outClipBoard))
            {
                Images.ResizeAndSave(outClipBoard, _thumbnailWidth, SmoothingMode.None);
            }
        }

        /// <summary>
        /// Fills the thumbnail template placeholders from the record, the capture position and the
        /// thumbnail settings.
        /// </summary>
        private string GenerateOptions(RecordItem ri, string source, int position)
        {
            var optionString = source
            .Replace("$filepath", ri.FullName)
            .Replace("$Position", string.Format("{0}", position))
            .Replace("$directory", _thumbNailDirectory)
            .Replace("$Guid", ri.Guid)
            .Replace("$ThumbnailExtension", _thumbnailExtension)
            ;

            return optionString;
        }

        /// <summary>
        /// Loads the saved index and removes duplicate FullName entries. If that yields nothing, it
        /// scans every existing media directory and saves the result. _fileReadTaskRun stays true
        /// for the whole run; the method returns the record count.
        /// </summary>
        private async Task<int> ReadFileList()
        {
            if (string.IsNullOrEmpty(_mediaDirectory)) return default;

            using (var task = Task.Run(() =>
            {
                _fileReadTaskRun = true;
                // キャッシュされたファイルリストから生成する
                // キャッシュが無ければ、全体スキャンする
                var buffer = Ojo3Zip.Read(_archivesLog);

                _archivesList = Xml
                    .ReadList<RecordItem>(buffer)
                    .GroupBy(f => f.FullName)
                    .Select(g => g.First())
                    .ToList();

                if (_archivesList.Count == 0)
                {
                    Info("ファイルをスキャンします.", LineFeed.Front, color: ConsoleColor.Yellow);

                    // 全体スキャン
                    if (!File.Exists(_ignoreThumbNail))
                    {
                        IO.DirectoryClear(_cacheDirectory);
                        IO.DirectoryClear(_thumbNailDirectory);
                    }

                    TVDB.Reload();

                    foreach (var items in _mediaDirectory.Split(',').Where(d => Directory.Exists(d)))
                    {
                        _archivesList.AddRange(RecordItem.GetAllRecordItems(items, SearchOption.AllDirectories, SortKey.Default, OrderBy.FileName));
                    }

                    SaveFileList();

                    if (_archivesList.Count > 0) Info($"スキャン完了. {_archivesList.Count}個のファイルが見つかりました.", LineFeed.Front, color: ConsoleColor.Yellow);
                }

                _fileReadTaskRun = false;
                return _archivesList.Count;

            }))
            {
                return await task;
            }
        }

        /// <summary>
        /// An empty list is never written, so a failed scan cannot overwrite a saved index. Records
        /// are saved sorted by FullName.
        /// </summary>
        private void SaveFileList()
        {
            if (_archivesList.Count == 0) return;

            var a = Xml.WriteList(_archivesList.OrderBy(f => f.FullName).ToList());

            Ojo3Zip.Write(_archivesLog, a, "objacata", CompressionLevel.Optimal);
        }

        /// <summary>
        /// Compares clones of each media directory's records with the disk. Directories without
        /// earlier records are skipped. The index is replaced and saved only when at least one
        /// directory changed, and the new list then holds only the directories that were checked.
        /// </summary>
        private async Task DifferenceCheck()
        {
            if (_archivesList.Count == 0) return;

            var newList = new List<RecordItem>();
            var changeCount = 0;

            foreach (var items in _mediaDirectory.Split(','))
            {
                var old = _archivesList.Where(f => f.FullName.Contains(items)).Select(f => f.Clone<RecordItem>()).ToList();

                if (old.Count == 0) continue;

                Console.WriteLine($"{old.Count}), {items}");

                var ret = await RecordItem.CheckUpDate(items, old);

                if (ret.IsChanged)
                {
                    changeCount++;
                    Console.WriteLine($"{ret.IsChanged}) {old.Count} => {ret.Items.Count}, {items}");
                }
                else
                {
                    Console.WriteLine("更新ありません.");
                }

                newList.AddRange(ret.Items);
                Console.WriteLine("---------------------------------------------------------");
            }

            if (changeCount > 0)
            {
                Console.WriteLine("インデックスを更新しました.");
                _archivesList = newList;
                SaveFileList();
            }
        }

        /// <summary>
        /// Excludes Offline records, applies the property filter when both key and value are given,
        /// then sorts or shuffles; the shuffle groups each record under a new Guid and orders by
        /// it.
        /// </summary>
        private List<List<RecordItem>> Chunk(string key = null, string value = null)
        {
            var pi = string.IsNullOrEmpty(key) ? null : typeof(RecordItem).GetProperty(key);

            IEnumerable<RecordItem> Rs;
            Rs = _archivesList
                .Where(f => f.Attributes != FileAttributes.Offline)
                .Where(f => pi == null || value == null || pi.Equals(f, value)); //検索

            if (_needsSort)
            {
                Rs = Rs.OrderByThenBy(f => f.Extension, f => f.FileName);
            }
            else
            {
                Rs = Rs.GroupBy(f => Guid.NewGuid()).OrderBy(f => f.Key).Select(f => f.FirstOrDefault());
            }

            // Values of 50 or more fall back to 5: 60 becomes 5, while 20 stays 20.
            _displayCount = _displayCount < 50 ? _displayCount : 5;

            return Rs.Chunk(_displayCount).ToList();
        }

        /// <summary>
        /// Checks one WebSocket client per call and notifies it once, based on how many .ts bytes
        /// exist against the source size. For a 1,000,000,000-byte source, 5,000,000 bytes trigger
        /// the plain notice and 100,000,000 bytes trigger the one flagged true.
        /// </summary>
        private async Task Loaded()
        {
            using (var task = Task.Run(() =>
            {
                var ci = _webSocket.GetClient();

                // Sent marks a client as already notified, so it gets only one notice.
                if (ci == null || ci.Sent) return;
                if (!USocket.IsConnected(ci.Socket)) return;

                var path = GetCacheDirectory(ci.Guid);
                if (!Directory.Exists(path)) return;

                var ri = _archivesList.Find(f => f.Guid == ci.Guid);
                if (ri == null) return;

                var size = IO.GetAllFileInfo(path).Where(f => f.Extension == ".ts").Sum(f => f.Length);

                if (size >= ri.Length * 0.1)
                {
                    System.Console.WriteLine(0.1);
                    _webSocket.Nortify(ci.Guid, ci.IP, ri.Guid, true);
                    ci.Sent = true;
                }
                else if (size >= ri.Length * 0.005)
                {
                    System.Console.WriteLine(0.005);
                    _webSocket.Nortify(ci.Guid, ci.IP, ri.Guid);
                    ci.Sent = true;
                }
            }))
            {
                await task;
            }
        }
        #endregion ほにゃららメソッド
        #region Override
        /// <summary>
        /// Closes the socket and disposes the streaming task and token before the base class cleans
        /// up.
        /// </summary>
        public override void Dispose()
        {
            _webSocket?.Close();
            _webSocket = null;
            _taskStreaming?.Dispose();
            _taskStreaming = null;
            _ctsStreaming?.Dispose();
            _ctsStreaming = null;
            System.Console.WriteLine("override Dispose");
            base.Dispose();
        }
        #endregion Override
    }
}
