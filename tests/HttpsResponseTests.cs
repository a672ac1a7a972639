/*
 * Tests that HttpsResponse writes a complete HTTP reply over TLS. The server side runs in a task
 * on a socket it accepted from a loopback listener. A client SslStream reads the reply back. A
 * second test checks that the constructor rejects a null certificate file or a null password.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace norleRen.Tests
{
    /// <summary>HttpsResponse on an accepted socket, read back through an SslStream client.</summary>
    public class HttpsResponseTests
    {
        /// <summary>
        /// PKCS#12 certificate file shared by both tests; the password "test" passed beside it
        /// opens it.
        /// </summary>
        static readonly string _p12 = Path.Combine(Work.Repo, "tests", "data", "test.p12");

        [Fact]
        public void SendAnswersStatusHeadersAndBodyOverTls()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            // once the listener has started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The client's SslStream is made before the server's: Mono can deadlock when two threads
            // make the first SslStream of a process at once.
            using (var client = new TcpClient("127.0.0.1", port))
            using (var ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true))
            {
                // The server side runs on another thread because the client handshake below blocks
                // until the server's side of the handshake answers.
                var server = Task.Run(() =>
                {
                    using (var socket = listener.AcceptSocket())
                    {
                        // The socket is the one just accepted, so the TLS server side talks to the
                        // client connection made above.
                        var response = new HttpsResponse(socket, _p12, "test") { ContentType = "text/html" };
                        // A response built on a null socket must still construct and dispose
                        // without throwing.
                        new HttpsResponse(null, _p12, "test").Dispose();
                        // "<p>secure</p>" is 3 + 6 + 4 = 13 UTF-8 bytes, which is the
                        // Content-Length asserted below.
                        response.Send(Encoding.UTF8.GetBytes("<p>secure</p>"));
                        response.Dispose();
                    }
                });
                ssl.AuthenticateAsClient("localhost");
                // ReadToEnd returns only after the server side disposes the response and closes
                // the socket, so it reads the whole reply.
                var text = new StreamReader(ssl, Encoding.UTF8).ReadToEnd();
                Assert.StartsWith("HTTP/1.1 200 OK", text);
                Assert.Contains("Content-Type: text/html; charset=UTF-8", text);
                Assert.Contains("Content-Length: 13", text);
                // The body follows a blank line made of bare "\n" characters, so the header block
                // ends with LF line ends, not CRLF.
                Assert.EndsWith("\n\n<p>secure</p>", text);
                // The server task must finish after the client reads to the end; the second
                // argument bounds the wait.
                Assert.True(Work.WaitFor(() => server.IsCompleted, 10));
            }
            listener.Stop();
        }

        [Fact]
        public void ANullFileOrPasswordThrows()
        {
            // The socket is never connected: both constructor calls must throw on the null
            // argument before the socket is used.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                Assert.Throws<ArgumentNullException>(() => new HttpsResponse(socket, null, "test"));
                Assert.Throws<ArgumentNullException>(() => new HttpsResponse(socket, _p12, null));
            }
        }
    }
}
