/*
 * A small HTTP server built directly on a TCP socket. Settings from a ServerConfigure are copied
 * into fields. Start then checks the document root, host and port, loads the header, footer and
 * error templates, binds the socket and runs a loop that accepts and answers one client at a time.
 * Each request path is mapped to a file under the document root. Static files are served with a
 * MIME type chosen by extension, PHP scripts run through an external php process, and directories
 * are listed through cmd dir. Errors are rendered with the templates. Typical order: construct,
 * optionally Load, Start, then KeyWait or Wait, and finally Stop or Dispose. The IsListening flag
 * is the shared state that keeps both the accept loop and the console command loop alive.
 */
using ojo3Utility.Common;
using ojo3Utility.Common.Data;
using ojo3Utility.Apps;
using ojo3Utility.Tasks;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ojo3Utility.Net;
using ojo3Utility.Global;

namespace norleRen
{

  /// <summary>
  /// Holds one server's settings, socket and templates; Request, KeyWait, Wait, Input and Response
  /// each check IsListening first, so they do nothing until Start has succeeded.
  /// </summary>
  public class NorleRen : IDisposable
  {
    #region 定義済み
    /// <summary>
    /// Settings source; its values reach the underscore fields only through Initialize_Core, so
    /// changes to it take effect after Initialize or Load.
    /// </summary>
    protected ServerConfigure bq = new ServerConfigure();

    /// <summary>
    /// Copied from the settings; _host may later be replaced by the machine's local IPv4 address in
    /// CheckEnvironment.
    /// </summary>
    protected string _scheme;
    protected string _host;
    protected int _port;
    protected string _documentRoot;
    protected bool _logging;
    protected bool _useEnvPath;

    protected string _prefix;
    protected Socket _serverSocket;
    protected IPAddress _ipAddress;

    protected bool _processing;
    protected bool _disconnected;
    /// <summary>
    /// Last console line read by Input; null once standard input has ended.
    /// </summary>
    protected string _command;

    /// <summary>タスク情報</summary>
    protected Task _httpTask, _push;
    /// <summary>タスクの破棄に必要な情報</summary>
    protected CancellationTokenSource _ctsWeb;
    /// <summary>タスクキャンセル用の変数</summary>
    protected CancellationToken _cancelToken;
    /// <summary>システムキーワードの読み込みを行ったか？</summary>
    private bool _isSettingLoaded;
    /// <summary>停止したか？</summary>
    private bool _isCallStop;
    /// <summary>エラーが発生した回数</summary>
    private int _errorCount;
    /// <summary>
    /// Common header template from inc/header.html; Header fills its $Title, $Prev and $Next
    /// placeholders.
    /// </summary>
    private string _header;
    /// <summary>共通フッター部</summary>
    private string _footer;
    /// <summary>エラー部</summary>
    private string _error;
    /// <summary>コンソールが使用可能か？</summary>
    private readonly bool _isConsole;

    /// <summary>文字セットはUTF-8を固定で使用</summary>
    protected readonly CharCode _charCode = CharCode.UTF8;
    protected readonly object _lock = new object();
    /// <summary>
    /// Input compares whole lines against these, case-sensitively, so "Exit" or "q " do not stop
    /// the loop.
    /// </summary>
    protected readonly string[] _exitCommand = "exit,quit,q".Split(',');
    protected readonly Encoding _encoding = Encoding.UTF8;

    /// <summary>コンテントタイプ別のヘッダ情報一覧</summary>
    private static readonly Dictionary<string, string> _contentType = new Dictionary<string, string>()
    {
      {".html","text/html" },
      {".htm","text/html" },
      {".m3u8","application/vnd.apple.mpegurl" },
      {".js","text/javascript" },
      {".css","text/css" },
      {".png","image/png" },
      {".jpg","image/jpeg" },
      {".jpeg","image/jpeg" },
      {".gif","image/gif" },
      {".svg","image/svg+xml" },
      {".php","text/html" },
      {".json","application/json" },
      {".txt","text/plain" },
      {".xml","text/xml" },
      {".xhtml","application/xhtml+xml" },
      {".rss","application/rss+xml" },
      {".ico","image/vnd.microsoft.icon" },
      {".swf","application/x-shockwave-flash" },
      {".mpg","video/mpeg" },
      {".mp4","video/mp4" },
      {".m4v","video/mp4" },
      {".ts","video/mp2t" },
      {".webm","video/webm" },
      {".ogv","video/ogg" },
      {".mov","video/quicktime" },
      {".avi","video/x-msvideo" },
      {".mp3","audio/mpeg" },
      {".m4a","audio/aac" },
      {".ogg","audio/ogg" },
      {".mid","audio/midi" },
      {".ra","audio/vnd.rn-realaudio" },
      {".wav","audio/wav" },
      {".zip","application/zip" },
      {".pdf","application/pdf" },
      {".doc","application/msword" },
      {".xls","application/msexcel" }
    };

    /// <summary>サーバー情報</summary>
    protected Dictionary<string, string> commands = new Dictionary<string, string>()
    {
      {"help, ?","コマンドの一覧"},
      {"info","メモリ使用量とストレージ使用量の照会"},
      {"reboot","再起動"},
      {"reload","HTMLテンプレートの再読み込み"},
      {"cls","コンソールバッファのクリア"},
      {"clean","メモリの最適化？" },
      {"netstat","ネットワークステータスの照会"},
      {"exit, q, quit","サーバーの停止"}
    };

    /// <summary>
    /// Default php location; Initialize_Core lets SystemInfo.FindBinPath overwrite it by ref when
    /// UseEnvPath is on.
    /// </summary>
    private string _phpBin = Path.Combine(SystemPath.Binary, "php", "php.exe");

    /// <summary>アクセスログのパス</summary>
    protected string _accessLog = Settings.GetLogPath("access.log");

    /// <summary>PHPのエラー正規表現</summary>
    private readonly Regex _regexPHPError = new Regex(@"^(PHP\x20)?Parse\x20error:.*$", RegexOptions.Multiline);
    /// <summary>ドキュメントルートを含むIndexページの正規表現</summary>
    private readonly Regex _regexIndex = new Regex(@"index\.(php|html?)$", RegexOptions.IgnoreCase);

    #endregion

    #region //** プロパティ

    /// <summary>Listening中かどうか</summary>
    public bool IsListening { get; protected set; }

    /// <summary>接続先</summary>
    public string Prefix => _prefix;

    /// <summary>
    /// Receives a status event from StatusInfo for each answered request.
    /// </summary>
    public ProgressInvoker ProgressInvoker { get; private set; } = new ProgressInvoker();

    /// <summary>
    /// Receives the text of every console line written through Info.
    /// </summary>
    public ProgressInvoker Message { get; private set; } = new ProgressInvoker();

    #endregion

    #region //** コンストラクタ
    public NorleRen()
    {
      // Initialize copies settings from bq, whose constructor writes a default settings file when
      // none exists.
      Initialize();

      // Reading CursorTop throws where there is no usable console, so _isConsole stays false and
      // Clear then skips Console.Clear.
      try
      {
        var cursorPos = Console.CursorTop;
        _isConsole = true;
      }
      catch { }
    }
    #endregion

    #region //** メソッド

    #region //** 機能

    /// <summary>
    /// 初期化
    /// </summary>
    protected virtual void Initialize()
    {
      // Resetting this flag is what lets Stop run again after a Reboot.
      _isCallStop = false;
      IsListening = false;
      _errorCount = 0;
      Initialize_Core();
      Console.ForegroundColor = ConsoleColor.White;
    }

    /// <summary>
    /// 初期化処理
    /// </summary>
    private void Initialize_Core()
    {

      // Called from both Initialize and Load, so values read from the settings file replace the
      // defaults only after this copy.
      _scheme = bq.Scheme;
      _host = bq.Host;
      _port = bq.Port;
      _documentRoot = bq.DocumentRoot;
      _logging = bq.Logging;
      _useEnvPath = bq.UseEnvPath;

      if (_useEnvPath)
        SystemInfo.FindBinPath("php", "php", ref _phpBin);
    }

    /// <summary>
    /// サーバーの設定値を読み込む
    /// </summary>
    public virtual bool Load()
    {
      // Set before loading, so Reboot reloads the file even when this load returned false.
      _isSettingLoaded = true;
      var result = bq.Load();
      Info($"Settings Load. => {result}", LineFeed.Both, ConsoleColor.Magenta);
      Initialize_Core();
      return result;
    }

    /// <summary>Webサーバーの起動</summary>
    public virtual bool Start()
    {
      // Each failed check calls Stop to leave the instance in a stopped state before returning
      // false.
      if (IsListening)
        return false;
      if (!CheckEnvironment())
      {
        Stop();
        return false;
      }
      if (!CheckTemplate())
      {
        Stop();
        return false;
      }
      try
      {
        // Set before binding so the Request loop can run; on any failure the catch calls Stop,
        // which clears it again.
        IsListening = true;
        _ctsWeb = new CancellationTokenSource();
        _cancelToken = _ctsWeb.Token;

        var endPoint = new IPEndPoint(_ipAddress, _port);

        _serverSocket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        _serverSocket.Bind(endPoint);
        // Backlog of 10 pending connections while one client is being answered.
        _serverSocket.Listen(10);
        _prefix = $"{_scheme}://{endPoint}";
        Info($"起動しました.", LineFeed.Both, ConsoleColor.Yellow);
        Info(@"Listening on " + _prefix, LineFeed.Rear, ConsoleColor.Green);

        // The accept loop runs on the thread pool; Wait awaits this task and Stop disposes it.
        _httpTask = Task.Run(async () => await Request(), _cancelToken);
      }
      catch (Exception e)
      {
        Clear();
        var buffer = string.Empty;
        // When binding fails, the netstat lines containing the port number are shown, to reveal
        // what already holds it.
        Netstat(_port, out buffer);
        Console.WriteLine(buffer);
        Info($"起動出来ません. => {e}", LineFeed.Front, ConsoleColor.Yellow);
        Stop();
        return false;
      }
      finally
      {
        // Runs whether or not the start succeeded.
        GC.Collect(GC.GetGeneration(this));
      }
      return true;
    }

    /// <summary>
    /// コンソール画面をクリアする
    /// </summary>
    private void Clear()
    {
      if (_isConsole)
        Console.Clear();
    }

    #endregion

    #region //** サーバー構築

    /// <summary>
    /// 構築に必要な条件整備
    /// </summary>
    protected virtual bool CheckEnvironment()
    {
      // Checks run in order: document root, host, then port; the first failure prints its reason
      // and returns false.
      if (string.IsNullOrEmpty(_documentRoot) || !Directory.Exists(_documentRoot))
      {
        Info($"ドキュメントルートがありません.", LineFeed.Front, ConsoleColor.Yellow);
        return false;
      }
      if (string.IsNullOrEmpty(_host))
      {
        Info($"ネットワークの指定が不正です.", LineFeed.Front, ConsoleColor.Yellow);
        return false;
      }

      var localIP = UNet.GetLocalIP();
      if (!localIP.StartsWith(@"169") && _host != localIP)
        _host = localIP;

      _ipAddress = IPAddress.Parse(_host);
      // Only 49152 through 65535 inclusive is accepted; the default 49152 passes, 8080 is refused.
      if (_port < 49152 || _port > 65535)
      {
        Info($"{_port} => ポート番号は49152～65535の範囲で指定してください.", LineFeed.Front, ConsoleColor.Yellow);
        return false;
      }

      return true;
    }

    /// <summary>
    /// テンプレート用のヘッダやフッター部を読み込む
    /// </summary>
    protected virtual bool CheckTemplate()
    {
      // Made absolute so that later Path.Combine results and the IsInDocumentRoot prefix
      // comparison work on full paths.
      _documentRoot = Path.GetFullPath(_documentRoot);

      // Each call adds 1 for a missing or empty template, and all three are checked even after a
      // failure, so every problem gets its own console line; the server needs all three.
      var chk = 0;
      chk += CheckTemplate<string>(Path.Combine(_documentRoot, "inc", "header.html"), out _header);
      chk += CheckTemplate<string>(Path.Combine(_documentRoot, "inc", "footer.html"), out _footer);
      chk += CheckTemplate<string>(Path.Combine(_documentRoot, "inc", "error.html"), out _error);

      if (chk == 0)
      {
        // The access log moves under the document root's log folder only when every template
        // loaded.
        _accessLog = Path.Combine(_documentRoot, "log", "access.log");
        Info($"DocumentRoot => " + _documentRoot, LineFeed.None);
      }
      return chk == 0;
    }

    /// <summary>
    /// Returns 0 on success or 1 when the file is missing or has fewer than threshold lines,
    /// leaving buffer at default. T of List&lt;string&gt; reads the file as lines; any other T
    /// reads the whole text, and both are converted through ToObject&lt;T&gt;.
    /// </summary>
    protected int CheckTemplate<T>(string path, out T buffer, int threshold = 1)
    {
      var ret = 0;  // 戻り値

      buffer = default;
      if (!Exists(path))                                                // 指定ファイルの存在を確認
        ret++;
      else if (!IsAvalable(path, threshold))                            // 指定ファイルが有効かどうか確認？
        ret++;
      else if (typeof(T) == typeof(List<string>))
        buffer = Log.ReadLines(path, _charCode).ToObject<T>();
      else
        buffer = Log.Read(path, _charCode).ToObject<T>();               // 指定ファイルの内容をstring にして返す 

      return ret;                                                       // 戻り値を返す
    }

    /// <summary>指定ファイルの存在を確認する</summary>
    /// <param name="path"></param>
    /// <returns></returns>
    private bool Exists(string path)
    {
      if (!File.Exists(path))
      {
        Info($@"{path} がありません.", LineFeed.None);
        return false;
      }
      return true;
    }

    /// <summary>指定ファイルが有効かどうか確認している以下省略</summary>
    private bool IsAvalable(string path, int threshold = 1)
    {
      // With the default threshold of 1, a file with no lines is refused.
      if (Log.ReadLines(path, 0, CharCode.UTF8).Count < threshold)
      {
        Info($@"{path} は無効なファイルです.", LineFeed.None);
        return false;
      }
      return true;
    }
    #endregion

    #region //** Http受け渡し
    /// <summary>リクエスト受信</summary>
    protected async Task Request()
    {
      // Connections are served strictly one after another: accept, respond, dispose, then accept
      // again. Any exception, such as the accept failing once Stop closes the socket, ends the
      // loop.
      while (IsListening)
      {
        if (_serverSocket is null)
          return;

        try
        {
          // The inner task carries _cancelToken, so a cancelled token makes the await throw and
          // the loop return.
          using (var task = Task.Run(async () =>
          {
            // Disposing the context disposes the response; the using on client then releases the
            // accepted socket.
            using (var client = await _serverSocket.AcceptAsync())
            using (var context = new HttpContext(client, _prefix))
            {
              await Response(context);
            }
          }, _cancelToken))
          {
            await task;
            continue;
          }
        }
        catch (Exception)
        {
          return;
        }
      }
    }

    /// <summary>
    /// キー入力の待機処理
    /// </summary>
    public void KeyWait()
    {
      // Blocks the caller reading console commands until Input returns false.
      if (IsListening)
        do { } while (Input());
    }

    /// <summary>内部処理を処理をしている間は処理をブロックする</summary>
    public async Task Wait()
    {
      // Returns when the accept loop in Request ends.
      if (IsListening)
        await _httpTask;
    }
    #endregion

    #region //** ユーティリティ

    /// <summary>サーバー停止</summary>
    public virtual void Stop(bool reboot = false)
    {
      // Stop runs once per Initialize; repeated calls, including the ones from failed Start
      // checks, return here.
      if (_isCallStop)
        return;

      _isCallStop = true;
      IsListening = false;

      // Both tasks are handed the same _ctsWeb.
      UTask.Dispose(ref _httpTask, ref _ctsWeb, true);
      UTask.Dispose(ref _push, ref _ctsWeb, true);

      try
      {
        // Once the listening socket is closed, a pending AcceptAsync fails and Request's loop ends
        // through its catch.
        USocket.Dispose(ref _serverSocket, true);
      }
      catch (SocketException se)
      {
        Console.WriteLine(se);
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
      }
      Info($"停止しました.", LineFeed.Both, ConsoleColor.Yellow);
    }

    /// <summary>サーバーの再起動</summary>
    public void Reboot()
    {
      // Stop, then Initialize resets the flags and copies settings again, Load rereads the file if
      // it was ever loaded, and Start binds a new socket.
      Stop(true);

      Clear();
      Initialize();
      if (_isSettingLoaded)
        Load();
      Start();
      Info($"再起動しました.", LineFeed.Both, ConsoleColor.Yellow);
    }

    /// <summary>コマンド入力の受付</summary>
    protected virtual bool Input()
    {
      // Returning false here ends KeyWait once the server has stopped.
      if (!IsListening)
        return false;
      _command = Console.ReadLine();
      switch (_command)
      {
        #region //** 一覧
        case "help":
        case "?":
          var sb = new StringBuilder();
          // Commands are listed sorted by their key text.
          foreach (var cmd in commands.OrderBy(c => c.Key))
            sb.AppendLine("[" + cmd.Key + "]\t\t" + cmd.Value);
          Console.WriteLine();
          Console.WriteLine(sb.ToString());
          break;
        #endregion

        #region //** メモリ・ストレージ等
        case "info":
          Info(SystemInfo.GetMemoryInfo(), LineFeed.None, ConsoleColor.Yellow);
          break;
        #endregion

        #region //** 再起動
        case "reboot":
          Reboot();
          break;
        #endregion

        #region //** 再読込
        case "reload":
          // Rereads the three templates; if any is missing the server stops and the input loop
          // ends.
          if (!CheckTemplate())
          {
            Stop();
            return false;
          }
          break;
        #endregion

        #region //** 画面クリア
        case "cls":
          Clear();
          Console.ForegroundColor = ConsoleColor.White;
          Info(@"Listening on " + _prefix, LineFeed.Rear, ConsoleColor.Green);
          break;
        #endregion

        #region //** 不要なガベージコレクション
        case "clean":
          // Memory figures are printed before and after the collection so the two can be compared.
          Info(SystemInfo.GetMemoryInfo(), LineFeed.None, ConsoleColor.Yellow);
          GC.Collect(GC.GetGeneration(this));
          Info(SystemInfo.GetMemoryInfo(), LineFeed.None, ConsoleColor.Yellow);
          break;
        #endregion

        #region //** ネットワークステータス
        case "netstat":
          {
            var buffer = string.Empty;
            Netstat(_port, out buffer);
            Console.WriteLine(buffer);
          }
          break;
          #endregion
      }
      // Any command, known or not, keeps the loop running except exit, quit or q, and a null read
      // at end of input.
      return _command is null || _exitCommand.Contains(_command) ? false : true;
    }
    #endregion

    #region //** レスポンス生成
    /// <summary>
    /// Flow: reject a missing method with 400, map the URL to a local path, answer HEAD with status
    /// only, then choose PHP, directory listing, 404 or file bytes.
    /// </summary>
    protected virtual async Task Response(HttpContext context)
    {
      if (!IsListening)
        return;

      if (!context.IsConnected)
        return;

      try
      {
        var request = context.Request;
        using (var response = context.Response)
        {
          if (request.Method is null)
          {
            Error(context, "許可されないリクエストです.", HttpStatusCode.BadRequest);
            return;
          }

          var bytes = new byte[0];
          var url = new Ojo3Url(request.Url);
          // Paths that resolve outside the document root come back empty; an empty path is neither
          // file nor directory, so such a request ends in 404.
          var path = GetLocalPath(url, out bool redirect);

          if (request.Method == HttpMethod.Head)
          {
            // Only a file counts as found; a directory with no index page gives 404 for HEAD.
            response.StatusCode = File.Exists(path) ? HttpStatusCode.OK : HttpStatusCode.NotFound;
            response.Send(bytes);
            return;
          }

          // The MIME type comes from the extension only, in any case; unknown or missing extensions
          // fall back to text/plain.
          var extention = Path.GetExtension(path).ToLower();
          response.ContentType = GetContentType(extention);
          response.Content = path;
          // The 302 with a trailing slash added to the original URL is set, and the body is still
          // built and sent below.
          if (redirect)
          {
            response.StatusCode = HttpStatusCode.Found;
            response.RedirectLocation = url.Original + "/";
          }

          // The extension is tested first, so a .php path goes to PHP even when it does not exist;
          // PHP itself then answers 404.
          if (extention == ".phps" || extention == ".php")
            bytes = PHP(context, path, url);
          else if (Directory.Exists(path))
            bytes = DIR(response, path);
          else if (!File.Exists(path))
          {
            Error(context, "指定されたファイルは存在しません.", HttpStatusCode.NotFound);
            return;
          }
          else
            bytes = File.ReadAllBytes(path);

          // An empty body is never sent or logged here; error paths and an empty PHP output have
          // already sent their own response and return an empty array.
          if (bytes.Length != 0)
          {
            response.Send(bytes);
            Logging(context, request, response);
          }
        }
        // Raised for every request that reaches here; the early returns above rely on Error having
        // raised it.
        StatusInfo(context);
      }
      catch (Exception e)
      {
        // Any failure becomes a 500 page, and the running count is printed with the exception.
        Error(context, "内部エラーです.", HttpStatusCode.InternalServerError);
        _errorCount++;
        Console.WriteLine($"_errorCount => {_errorCount}:\n\n{e}");
      }
      await Task.Delay(1);
      return;
    }

    /// <summary>
    /// Writes one line per request while logging is on: remote endpoint, local time with offset,
    /// quoted method and path, status code and quoted user agent. The lock keeps concurrent writes
    /// from interleaving.
    /// </summary>
    protected void Logging(HttpContext context, HttpRequest request, HttpResponce response)
    {
      if (_logging)
      {
        lock (this)
        {
          Log.Write(_accessLog, $"{context.Request.RemoteEndPoint} [{DateTime.Now:yyyy-MM-dd HH:mm:ss K}] \"{request.Method} {request.Path}\" {response.StatusCode} \"{request.UserAgent}\"\r\n", true, 1024000);
        }
      }
    }

    /// <summary>リクエストされたパスからファイルパスを生成</summary>
    /// <param name="url"></param>
    /// <param name="redirect">ディレクトリが指定されている場合trueが返される</param>
    protected string GetLocalPath(Ojo3Url url, out bool redirect)
    {
      // Leading backslashes are trimmed because Path.Combine drops the root when its second part
      // is rooted; for example, /img/a.png becomes img\a.png under the root.
      var path = Path.Combine(_documentRoot, url.Path?.UrlDecode().Backslash()?.TrimStart('\\'));
      redirect = false;
      // Stops traversal: /../secret resolves above the root and returns an empty path.
      if (!IsInDocumentRoot(Path.GetFullPath(path)))
        return string.Empty;
      if (Directory.Exists(path))
      {
        // https://xxxx/snd?page=24 等の場合はリダイレクトを発行しない
        redirect = url.Pathes.Count > 0 & !url.Original.EndsWith("/");

        path += @"\";
        // The first index.php, index.html or index.htm in listing order is chosen; with none, the
        // path stays the directory with a trailing backslash and Response lists it.
        var files = IO.GetAllFileInfo(path, false, null).Where(f => _regexIndex.IsMatch(f.Name)).Select(f => f.Name);
        var file = files.FirstOrDefault();
        if (file != null) path = Path.Combine(path, file);
      }
      return path;
    }

    /// <summary>指定パスがドキュメントルート配下かどうか</summary>
    private bool IsInDocumentRoot(string fullPath)
    {
      // A separator is appended before comparing so that a sibling like html2 is not accepted as
      // lying under html; the comparison ignores case.
      var root = Path.GetFullPath(_documentRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      return fullPath.Equals(root, StringComparison.OrdinalIgnoreCase) ||
             fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keys are lowercase, so callers lowercase the extension first; anything unknown is served as
    /// text/plain.
    /// </summary>
    protected string GetContentType(string extention) =>
      _contentType.ContainsKey(extention) ? _contentType[extention] : "text/plain";

    /// <summary>
    /// Every placeholder is replaced; unused ones become empty strings.
    /// </summary>
    protected string Header(string title = "", string prev = "", string next = "") =>
      _header.Replace(@"$Title", title).Replace(@"$Prev", prev).Replace(@"$Next", next);

    protected string Footer() => _footer;

    /// <summary>
    /// A missing php binary gives 500 and a missing script 404, both through Error, which has
    /// already sent the page and returns an empty array.
    /// </summary>
    private byte[] PHP(HttpContext context, string path, Ojo3Url url)
    {
      if (!File.Exists(_phpBin))
        return Error(context, "PHPの実行ファイルがありません.,[ " + _phpBin + @" ]に設置するか、OSの環境変数に追加してください.", HttpStatusCode.InternalServerError);
      if (!File.Exists(path))
        return Error(context, "指定されたファイルは存在しません.", HttpStatusCode.NotFound);
      // Each argument is quoted so that spaces or quotes in the path or query values reach PHP as
      // one argument each; the full path has its separators made one kind, as php needs outside Windows.
      var args = QuoteArgument(Path.GetFullPath(path));
      if (url is object && url.Queries.Count > 0)
        args = args + @" " + string.Join(" ", url.Queries.Select(q => QuoteArgument(q.Key + "=" + q.Value)));

      var bytes = new byte[] { };
      // Empty PHP output is answered with an empty body; the script file itself is never sent.
      if (PHP_Internal(args, out var buffer))
      {
        // Multiline lets ^ match at any line, so the first line starting with "Parse error:" or
        // "PHP Parse error:" is found; the status becomes 500 and earlier output is dropped.
        var match = _regexPHPError.Match(buffer);
        if (match.Success)
        {
          context.Response.StatusCode = HttpStatusCode.InternalServerError;
          buffer = buffer.Substring(match.Index);
        }
        bytes = _encoding.GetBytes(buffer);
      }
      else
        context.Response.Send(bytes);
      return bytes;
    }

    /// <summary>コマンドライン引数として安全に渡せるよう引用符で囲む</summary>
    private static string QuoteArgument(string arg)
    {
      // Backslashes before a quote are doubled and the quote is escaped, following the usual
      // Windows argument rules; a\"b becomes a\\\"b.
      var escaped = Regex.Replace(arg ?? "", @"(\\*)""", "$1$1\\\"");
      // Trailing backslashes are doubled so they do not escape the closing quote; C:\dir\ becomes
      // "C:\dir\\".
      escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
      return "\"" + escaped + "\"";
    }

    private bool PHP_Internal(string args, out string buffer)
    {
      // Any output at all counts as success; an empty string means nothing to send.
      buffer = Command.Run(_phpBin, args, ProcessPriorityClass.Normal, "PHP_Internal");
      return buffer.Length > 0;
    }

    protected bool Netstat(int port, out string buffer)
    {
      // find matches the port digits anywhere in a line; the result is true when no line matched.
      buffer = Command.Run(Command.ComSpec, $@"/c netstat -anp tcp | find ""{port}""", ProcessPriorityClass.Normal, "Netstat");
      return buffer.Length == 0;
    }

    /// <summary>
    /// The message is split on commas, one paragraph per part: "A.,B." becomes
    /// &lt;p&gt;A.&lt;/p&gt;&lt;p&gt;B.&lt;/p&gt;. The status is shown as text such as "404:
    /// NotFound". The page is header, filled error template and footer.
    /// </summary>
    protected byte[] Error(HttpContext context, string message = "指定されたファイルは存在しません.", HttpStatusCode statusCode = HttpStatusCode.NotFound)
    {
      if (!context.IsConnected)
        return new byte[0];

      var msgs = message?.Split(',');
      message = (msgs.Length > 1) ? UString.Combine(msgs.Select(m => @"<p>" + m + @"</p>"), "") :
                (!string.IsNullOrEmpty(message)) ? $@"<p>{message}</p>" : string.Empty;
      var txt = string.Format(@"{0}: {1}", (int)statusCode, statusCode);

      var list = new List<string> {
        Header(txt, "", ""),
        _error.Replace(@"$StatudCode", txt).Replace(@"$Massage", message),
        Footer() };

      var bytes = _encoding.GetBytes(UString.Combine(list, ""));
      // With 204 No Content nothing is sent, but the status event is still raised.
      if (statusCode != HttpStatusCode.NoContent)
      {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = GetContentType(@".html");
        context.Response.Send(bytes);
      }
      StatusInfo(context);
      // Always empty, so callers that check the length do not send a second body.
      return new byte[0];
    }

    /// <summary>
    /// Where Info prints blank lines: none, before, after, or both around the message.
    /// </summary>
    protected enum LineFeed
    {
      None,
      Front,  // 頭
      Rear,   // 後
      Both,   // 両方
    }

    /// <summary>コンソール情報の表示</summary>
    protected void Info(object message, LineFeed lineFeed = LineFeed.Front, ConsoleColor color = ConsoleColor.Yellow)
    {
      // The colour is reset to white afterwards, so each call's colour applies only to its own
      // line.
      Console.ForegroundColor = color;
      if (lineFeed == LineFeed.Both || lineFeed == LineFeed.Front) Console.WriteLine();
      Console.WriteLine($">> {message}");
      if (lineFeed == LineFeed.Both || lineFeed == LineFeed.Rear) Console.WriteLine();
      Console.ForegroundColor = ConsoleColor.White;
      Message.OnHttpStateChanged(new HttpStateEventArgs() { Message = message.ToString() });
    }

    /// <summary>ステータス情報を表示する</summary>
    private void StatusInfo(HttpContext context)
    {
      // Reads date, time, status, method, path and host from the context.
      ProgressInvoker?.OnHttpStateChanged(new HttpStateEventArgs()
      {
        Date = context.Response.Date,
        Time = context.Response.Time,
        StatusCode = context.Response.StatusCode,
        Method = context.Request.Method,
        Path = context.Request.Path,
        Host = context.Request.Host
      });
    }

    /// <summary>コンテントタイプ一覧に新しいタイプを追加登録する</summary>
    protected void RegistMime(string extention, string mime = @"text/html")
    {
      // The first registration of an extension wins; the table is static, so an added type applies
      // to every instance.
      if (!_contentType.ContainsKey(extention))
        _contentType.Add(extention, mime);
    }

    /// <summary>
    /// Lists names from dir /b, one link per line, after a leading link to the parent; empty output
    /// yields only the parent link.
    /// </summary>
    private byte[] DIR(HttpResponce response, string path)
    {
      response.ContentType = GetContentType(@".html");
      var stream = Command.Run(Command.ComSpec, $@"/c dir /b ""{path}""", ProcessPriorityClass.Normal, "DIR");
      var items = stream.Trim().Split(new char[] { '\n' }).Select(s => $@"	<li><a href=""./{s}"">{s}</a></li>");

      var txt = @"<a href="""+@"../"+ @""">..</a>" + (string.IsNullOrEmpty(stream) ? "" : $@"<ul>{string.Join(Const.CRLF, items)}</ul>");
      return _encoding.GetBytes(txt);
    }
    #endregion

    #region //** 透過メソッド
    /// <summary>
    /// One line per public property, such as "[ IsListening ] True".
    /// </summary>
    public override string ToString() => string.Join(Const.CRLF, GetType().GetProperties().Select(p => $"[ {p.Name} ] {p.GetValue(this)}"));

    /// <summary>
    /// Releases the socket, both tasks and the cancellation source, setting each to null so a
    /// second call has nothing left to release.
    /// </summary>
    public virtual void Dispose()
    {
      _serverSocket?.Dispose();
      _serverSocket = null;
      _httpTask?.Dispose();
      _httpTask = null;
      _push?.Dispose();
      _push = null;
      _ctsWeb?.Dispose();
      _ctsWeb = null;
      Console.WriteLine("Dispose");
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Prints a line and runs the same cleanup as Dispose.
    /// </summary>
    ~NorleRen()
    {
      Console.WriteLine("Destructor");
      Dispose();
    }
    #endregion

    #endregion
  }

  /// <summary>独自の送受信クラス</summary>
  public class HttpContext : IDisposable
  {
    public bool IsConnected { get; private set; }

    public HttpRequest Request { get; private set; }

    public HttpResponce Response { get; private set; }

    public HttpContext(Socket client, string host)
    {
      // Connected is read once here and not refreshed; Dispose sets it to false.
      IsConnected = client.Connected;
      Request = new HttpRequest(client, host);
      Response = new HttpResponce(client);
    }

    public void Dispose()
    {
      // Only the response is released here; the socket belongs to the caller's using.
      Response?.Dispose();
      Response = null;
      IsConnected = false;
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>イベント引数</summary>
  public class ConfigureEventArgs
  {
    private readonly bool _isModify;
    /// <summary>設定が変更されているとき</summary>
    public bool IsModify => _isModify;

    public ConfigureEventArgs(bool modified)
    {
      _isModify = modified;
    }
  }


  /// <summary>サーバー設定</summary>
  public class ServerConfigure
  {
    [Description("スキーム")]
    public string Scheme { get; set; } = "http";
    [Description("ホスト名")]
    public string Host { get; set; } = string.Empty;
    [Description("ポート(初期値:49152)")]
    public int Port { get; set; } = 49152;
    [Description("ドキュメントルート")]
    public string DocumentRoot { get; set; } = Path.Combine(SystemPath.Current, "html");
    [Description("ログ保存の可否")]
    public bool Logging { get; set; }
    [Description("環境変数の実行パスを使用する")]
    public bool UseEnvPath { get; set; }

    private readonly string _path = Settings.GetLogPath("setting.txt");

    public ServerConfigure()
    {
      Host = UNet.GetLocalIP();
      // The first run writes the defaults, so the file exists before any Load.
      if (!File.Exists(_path)) Save();
    }

    /// <summary>
    /// this() runs first and may save the defaults, so a newly written file holds defaults rather
    /// than these arguments.
    /// </summary>
    public ServerConfigure(string scheme, string host, int port, string documentRoot, bool logging, bool useEnvPath) : this()
    {
      Scheme = scheme;
      Host = host;
      Port = port;
      DocumentRoot = documentRoot;
      Logging = logging;
      UseEnvPath = useEnvPath;
    }

    /// <summary>
    /// Fills this same instance from the file.
    /// </summary>
    public bool Load() => Settings.Load<ServerConfigure>(_path, this);

    public virtual bool Save() => Settings.Save<ServerConfigure>(_path, this);

    public override string ToString() => Reflect.ViewProp(this, false);
  }

  /// <summary>サーバー設定</summary>
  public class MediaServerConfigure : ServerConfigure
  {
    [Description("メディアルート")]
    public string MediaDirectory { get; set; } = string.Empty;
    [Description("表示件数")]
    public int DisplayCount { get; set; } = 4;
    [Description("エコモード(CacheCount=1&ThreadCount=1と同等)")]
    public bool SaveMode { get; set; }
    [Description("キャッシュ数")]
    public int CacheCount { get; set; } = 5;
    [Description("スレッド数(同時にエンコードする数)")]
    public int ThreadCount { get; set; } = 1;
    [Description("サムネイル画像のフォーマット(jpg|png|gif)")]
    public string ThumbnailExtension { get; set; } = @".png";
    [Description("サムネイル画像の横幅")]
    public int ThumbnailWidth { get; set; } = 150;
    [Description("サムネイル画像の取得時間点(秒)")]
    public int CapturePosition { get; set; } = 30;
    [Description("エンコーダのパス")]
    public string BinPath { get; set; } = SystemPath.Binary;
    [Description("GPUエンコーダを使用")]
    public bool UseGpu { get; set; }
    [Description("ソケット通信ポート(初期値:5000)")]
    public int SocketPort { get; set; } = 5000;

    public MediaServerConfigure() { }

    /// <summary>
    /// this() runs the base constructor, so the server settings keep their defaults.
    /// </summary>
    public MediaServerConfigure(int socketPort, string mediaDirectory, int displayCount, bool saveMode, int cacheCount, int threadCount, string thumbnailExtension, int thumbnailWidth, int capturePosition, bool useGpu) : this()
    {
      SocketPort = socketPort;
      MediaDirectory = mediaDirectory;
      DisplayCount = displayCount;
      SaveMode = saveMode;
      CacheCount = cacheCount;
      ThreadCount = threadCount;
      ThumbnailExtension = thumbnailExtension;
      ThumbnailWidth = thumbnailWidth;
      CapturePosition = capturePosition;
      UseGpu = useGpu;
    }

    public override string ToString() => Reflect.ViewProp(this, false);

  }

  /// <summary>使いやすいメソッドが欲しいので勝手に拡張</summary>
  public class UNet
  {
    /// <summary>ローカルIPを返す</summary>
    public static string GetLocalIP() => Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();
  }
}
