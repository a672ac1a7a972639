/*
 * Reads one HTTP request from a connected socket in the constructor and fills read-only properties
 * from its text. The constructor reads until the header's blank line and then Content-Length body
 * bytes have arrived, parsing the header as soon as its end appears so that the length is known.
 * Once reading stops, it decodes all received bytes and parses once more, which also captures the
 * body line. ParseHeader runs one alternation regex over the text and copies each named group that
 * captured text into its property, so a header seen twice keeps its last value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace norleRen
{
    public class HttpRequest
    {
        /// <summary>
        /// Alternatives are tried per position with Multiline, so each group captures from its own
        /// line, and each header name must start a line.
        /// </summary>
        static readonly Regex _regexHead = new Regex(
           @"^(?<METHOD>HEAD|GET|POST)\x20(?<PATH>\S+)\x20(?<VERSION>\S+)"
            + @"|^Host:\x20(?<HOST>\S+)"
            + @"|^Connection:\x20(?<CONNECTION>\S+)"
            + @"|^Content-Length:\x20(?<CONTENTLENGTH>.+)"
            + @"|^User-Agent:\x20(?<USERAGENT>.*)"
            + @"|^Content-Type:\x20(?<CONTENTTYPE>[^;\r\n]+)(;\x20charset=(?<CHARSET>\S+))?"
            + @"|^Origin:\x20(?<ORIGIN>.+)"
            + @"|^Accept:\x20(?<ACCEPT>.+)"
            + @"|^Referer:\x20(?<REFERER>\S+)"
            + @"|^Accept-Encoding:\x20(?<ACCEPTENCODING>.+)"
            + @"|^Accept-Language:\x20(?<ACCEPTLANGUEAGE>.+)"
            + @"|^\r?\n(?<BODY>.+)"
            , RegexOptions.Multiline);
        /// <summary>The blank line that ends the header.</summary>
        static readonly Regex _regexHeaderEnd = new Regex(@"\r?\n\r?\n");

        /// <summary>
        /// Used both to decode the received bytes and to re-encode the header prefix when measuring
        /// how many body bytes have arrived.
        /// </summary>
        static readonly Encoding _encoding = Encoding.UTF8;
        /// <summary>
        /// The keys come out as "HEAD", "GET" and "POST", the exact text the METHOD group captures.
        /// </summary>
        static readonly Dictionary<string, HttpMethod> _methods =
            new Dictionary<string, HttpMethod>()
            {
                [nameof(HttpMethod.Head).ToUpper()] = HttpMethod.Head,
                [nameof(HttpMethod.Get).ToUpper()] = HttpMethod.Get,
                [nameof(HttpMethod.Post).ToUpper()] = HttpMethod.Post
            };

        public HttpMethod Method { get; private set; }
        public string Url { get; private set; }
        public string Path { get; private set; }
        public string Version { get; private set; }
        public string Host { get; private set; }
        public string UserAgent { get; private set; }
        public string Referer { get; private set; }
        public string Connection { get; private set; }
        public string Accept { get; private set; }
        public string AcceptEncoding { get; private set; }
        public string AcceptLanguage { get; private set; }
        public IPAddress RemoteEndPoint { get; private set; }
        public int RemotePort { get; private set; }
        public string ContentType { get; private set; }
        public string Charset { get; private set; }
        public int ContentLength { get; private set; }
        public string Origin { get; private set; }
        public string Body { get; private set; }
        public string RawHeader { get; private set; }
        public bool IsSecure { get; private set; }

        /// <summary>
        /// If the socket is not connected, the constructor returns at once and every property keeps
        /// its default: Method null, ContentLength 0.
        /// </summary>
        public HttpRequest(Socket client, string host)
        {
            if (!client.Connected) return;
            var ep = USocket.GetIPEndPoint(client);
            RemoteEndPoint = ep.Address;
            RemotePort = ep.Port;

            var buf = new byte[1024];
            // NetworkStream built this way does not own the socket, so disposing it leaves the
            // socket open for the response.
            using (var ns = new NetworkStream(client))
            using (var ms = new MemoryStream())
            {
                // Reads on, 1024 bytes at a time, until the header's blank line has come and after
                // it the Content-Length bytes of the body, or the client stops sending.
                var end = Match.Empty;
                // Example: the header through its blank line is 200 bytes and Content-Length is
                // 300. A first read of 400 bytes leaves 400 - 200 = 200 < 300, so the loop goes
                // on; after a further 150 bytes, 550 - 200 = 350 ≥ 300 and it stops.
                do
                {
                    var len = ns.Read(buf, 0, buf.Length);
                    // Zero means the peer has stopped sending, so the loop ends with whatever has
                    // arrived.
                    if (len == 0) break;
                    ms.Write(buf, 0, len);
                    // Once the header end is known, later reads only add bytes; the header is not
                    // decoded again.
                    if (end.Success) continue;
                    RawHeader = _encoding.GetString(ms.ToArray());
                    end = _regexHeaderEnd.Match(RawHeader);
                    // This first parse is what sets ContentLength for the loop condition; without
                    // it the length stays 0 and reading ends right after the blank line.
                    if (end.Success) ParseHeader(host);
                } while (!end.Success || ms.Length - _encoding.GetByteCount(RawHeader.Substring(0, end.Index + end.Length)) < ContentLength);
                // Includes the body bytes, so that the BODY alternative can match in the final
                // parse.
                RawHeader = _encoding.GetString(ms.ToArray());
            }

            // Repeats the header values unchanged and adds Body; it also runs when reading ended
            // before any blank line was seen.
            ParseHeader(host);
        }

        protected void ParseHeader(string host)
        {
            if (string.IsNullOrEmpty(RawHeader)) return;

            // Skip(1) drops group 0, the whole match, and the empty-value filter keeps only the
            // groups of the alternative that matched.
            var gs = _regexHead.Matches(RawHeader)
                .Cast<Match>()
                .SelectMany(m => m.Groups.Cast<Group>().Skip(1)
                .Where(g => !string.IsNullOrEmpty(g.Value)));

            foreach (var g in gs)
            {
                switch (g.Name)
                {
                    case "METHOD":
                        var mk = g.Value;
                        // A METHOD value not in the table leaves Method as it was.
                        if (_methods.ContainsKey(mk)) Method = _methods[mk];
                        break;
                    case "PATH":
                        Path = g.Value;
                        Url = host + g.Value;
                        break;
                    case "VERSION":
                        Version = g.Value;
                        break;
                    case "HOST":
                        Host = g.Value;
                        break;
                    case "CONNECTION":
                        Connection = g.Value;
                        break;
                    case "USERAGENT":
                        // Trim removes the \r that ".*" picks up at the end of a CRLF line.
                        UserAgent = g.Value.Trim();
                        break;
                    case "ACCEPT":
                        Accept = g.Value;
                        break;
                    case "REFERER":
                        Referer = g.Value;
                        break;
                    case "ACCEPTENCODING":
                        AcceptEncoding = g.Value;
                        break;
                    case "ACCEPTLANGUEAGE":
                        AcceptLanguage = g.Value;
                        break;
                    case "CONTENTTYPE":
                        ContentType = g.Value;
                        break;
                    case "CHARSET":
                        Charset = g.Value;
                        break;
                    case "ORIGIN":
                        Origin = g.Value;
                        break;
                    case "BODY":
                        // Holds only what ".+" takes after the blank line, up to the next \n.
                        Body = g.Value;
                        break;
                    case "CONTENTLENGTH":
                        int contentLength;
                        // A trailing \r is accepted because int.TryParse allows trailing white
                        // space by default; values such as "-5" or "abc" leave the earlier value,
                        // 0 if none.
                        if (int.TryParse(g.Value, out contentLength) && contentLength >= 0) ContentLength = contentLength;
                        break;
                    // The unnamed group around the charset parameter is numbered, so it arrives
                    // here named "1" and is skipped; only CHARSET is kept.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Lists every public property as "[ Name ] value", one per line, read by reflection.
        /// </summary>
        public override string ToString()
        {
            return string.Join(
                Environment.NewLine,
                GetType().GetProperties()
                .Select(p => string.Format("[ {0} ] {1}", p.Name, p.GetValue(this))));
        }
    }
}
