/*
 * Builds and sends one plain HTTP/1.1 response on an accepted socket, then closes the socket. Send
 * stamps Date, gets the header text and an empty combined buffer from ResponseHeader, copies the
 * header and then the body into that buffer, and writes it with a single Send. Final then ends the
 * timing and shuts down and releases the socket. Because Final nulls the socket and sets
 * IsDisposed, an instance sends at most once and a later Dispose does nothing.
 */
using ojo3Utility.Apps;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace norleRen
{
    public class HttpResponce : IDisposable
    {
        private static readonly Version _version = Assembly.GetExecutingAssembly().GetName().Version;
        private static readonly string _serverName = typeof(HttpResponce).Namespace;
        private static readonly Encoding _encoding = Encoding.UTF8;
        /// <summary>
        /// Compared by value in ResponseHeader to spot a status code that has no entry in the
        /// table.
        /// </summary>
        private readonly string _defaultMessage = "Bad Request";
        private readonly Dictionary<HttpStatusCode, string> _statusMessages =
            new Dictionary<HttpStatusCode, string>()
            {
                [HttpStatusCode.OK] = "OK",
                [HttpStatusCode.NotFound] = "Not Found",
                [HttpStatusCode.Found] = "Redirect",
                [HttpStatusCode.InternalServerError] = "Internal Server Error"
            };

        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/plain";
        public Time Time { get; private set; } = new Time();
        public DateTime Date { get; protected set; } = DateTime.Now;

        public string RedirectLocation { get; set; }
        public string Content { get; set; }
        public string Header { get; protected set; }
        protected Socket _client;

        public bool IsDisposed { get; private set; }

        public HttpResponce(Socket client) { _client = client; }

        public virtual void Send(byte[] responseBody)
        {
            // Returns without calling Final, so the socket is left for Dispose to release.
            if (_client == null || !_client.Connected) return;

            Date = DateTime.Now;

            byte[] header;
            byte[] everthing;

            // ResponseHeader may change StatusCode, so after the call Header and StatusCode show
            // what is actually sent.
            Header = ResponseHeader(responseBody, out header, out everthing);

            Buffer.BlockCopy(header, 0, everthing, 0, header.Length);
            // responseBody must not be null, since its Length is read; an empty array sends the
            // header alone.
            if (responseBody.Length != 0) Buffer.BlockCopy(responseBody, 0, everthing, header.Length, responseBody.Length);
            _client.Send(everthing, 0, everthing.Length, SocketFlags.None);

            Final();
        }

        protected void Final()
        {
            Time.MeasureEnd();

            _client.Shutdown(SocketShutdown.Both);
            _client.Close();
            _client.Dispose();
            _client = null;
            IsDisposed = true;
        }

        protected string ResponseHeader(byte[] responseBody, out byte[] responseHeader, out byte[] responseBytes)
        {
            // Example: StatusCode NoContent (204) has no entry, so the message is "Bad Request",
            // StatusCode becomes 400 and the status line reads "HTTP/1.1 400 Bad Request".
            var sMessage = _statusMessages.ContainsKey(StatusCode) ? _statusMessages[StatusCode] : _defaultMessage;

            if (sMessage == _defaultMessage) StatusCode = HttpStatusCode.BadRequest;

            var sb = new StringBuilder();

            sb.AppendLine(string.Format("HTTP/1.1 {0} {1}", (int)StatusCode, sMessage));
            // A Location line is written only for 302 and only when RedirectLocation is non-empty.
            if (StatusCode == HttpStatusCode.Found
                    && !string.IsNullOrEmpty(RedirectLocation)) sb.AppendLine("Location: " + RedirectLocation);
            // "R" writes RFC 1123 form but does not convert, so Date is turned into UTC for the "GMT"
            // suffix to be true.
            sb.AppendLine(string.Format("Date: {0:R}", Date.ToUniversalTime()));
            // The charset is always UTF-8, matching _encoding, so ContentType should hold just the
            // media type.
            sb.AppendLine("Content-Type: " + ContentType + "; charset=UTF-8");
            // Counts the bytes of the body, not its characters: a 5-byte body gives
            // "Content-Length: 5".
            sb.AppendLine(string.Format("Content-Length: {0}", responseBody.Length));
            sb.AppendLine(string.Format("Server: {0}/{1}", _serverName, _version));
            // AppendLine ends each line with Environment.NewLine; this empty line closes the
            // header.
            sb.AppendLine();

            var response = sb.ToString();
            responseHeader = _encoding.GetBytes(response);
            // The buffer is only sized here; callers copy the header and body into it.
            responseBytes = new byte[responseHeader.Length + responseBody.Length];

            return response;
        }

        public override string ToString()
        {
            return string.Join(
                Environment.NewLine,
                GetType().GetProperties()
                .Select(p => string.Format("[ {0} ] {1}", p.Name, p.GetValue(this))));
        }

        public void Dispose()
        {
            // Returns after Final or after an earlier Dispose, so the socket is never released
            // twice.
            if (IsDisposed) return;
            IsDisposed = true;

            _client?.Close();
            _client?.Dispose();
            _client = null;

            GC.SuppressFinalize(this);
        }
    }
}
