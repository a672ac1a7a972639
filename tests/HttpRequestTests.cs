/*
 * Checks that an HttpRequest built from an accepted socket and a base URL reads a POST whose
 * headers and body arrive in three separate writes. It also checks that the URL, content type,
 * charset and body are parsed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace norleRen.Tests
{
    /// <summary>HttpRequest read from an accepted socket, as HttpContext makes it.</summary>
    public class HttpRequestTests
    {
        /// <summary>
        /// Pauses of 200 ms between writes make the parts arrive separately, so a reader that
        /// stopped after the first receive would see only the request line.
        /// </summary>
        [Fact]
        public void ARequestInSeveralPacketsIsReadWholeAndTheCharsetIsParsedApart()
        {
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (var socket = listener.AcceptSocket())
            {
                // Built on another thread because this thread must keep writing the parts while
                // the request is read.
                var request = Task.Run(() => new HttpRequest(socket, "http://127.0.0.1"));
                var stream = client.GetStream();
                // Content-Length is the body's length, so all 1500 bytes must be read before the
                // request is complete.
                var body = new string('b', 1500);
                foreach (var part in new[] { "POST /a.php HTTP/1.1\r\nHost: 127.0.0.1\r\n",
                    $"Content-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\n\r\n", body })
                {
                    var bytes = Encoding.ASCII.GetBytes(part);
                    stream.Write(bytes, 0, bytes.Length);
                    Thread.Sleep(200);
                }
                // Fails instead of hanging if the request never finishes reading.
                Assert.True(request.Wait(10000));
                // Url is the base joined with the request path.
                Assert.Equal("http://127.0.0.1/a.php", request.Result.Url);
                // The header "text/plain; charset=utf-8" is expected to split: the media type
                // alone goes to ContentType and the charset value to Charset.
                Assert.Equal("text/plain", request.Result.ContentType);
                Assert.Equal("utf-8", request.Result.Charset);
                Assert.Equal(body, request.Result.Body);
            }
            listener.Stop();
        }
    }
}
