/*
 * Sends the same response as its base over TLS, using a certificate loaded from a file with a
 * password. Send builds the header with the base's ResponseHeader and runs the server side of the
 * TLS handshake on an SslStream wrapped around the socket. It writes the header and body only if
 * authentication succeeded, then calls Final to close the socket.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace norleRen
{
    public class HttpsResponse : HttpResponce
    {
        /// <summary>
        /// Each instance holds its own certificate, so one response's Dispose leaves the others'.
        /// </summary>
        private X509Certificate _certificate;

        public HttpsResponse(Socket client, string cer, string pw)
            : base(client)
        {
            // Thrown after the base constructor has already stored the socket.
            if (cer == null || pw == null) throw new ArgumentNullException();
            _certificate = new X509Certificate(cer, pw);
        }

        public override void Send(byte[] responseBody)
        {
            byte[] responseHeader;
            byte[] responseBytes;
            Header = ResponseHeader(responseBody, out responseHeader, out responseBytes);

            using (var ns = new NetworkStream(_client))
            using (var ss = new SslStream(ns))
            {
                if (!ns.CanRead) return;

                // Blocks until the TLS handshake finishes; if the handshake throws, Final is not
                // reached.
                ss.AuthenticateAsServer(_certificate);

                if (ss.IsAuthenticated)
                {
                    Buffer.BlockCopy(responseHeader, 0, responseBytes, 0, responseHeader.Length);
                    if (responseBody.Length != 0) Buffer.BlockCopy(responseBody, 0, responseBytes, responseHeader.Length, responseBody.Length);
                    ss.Write(responseBytes, 0, responseBytes.Length);
                }
            }

            Final();
        }

        /// <summary>
        /// Declared with new rather than override, so it runs only when called through an
        /// HttpsResponse reference; a call through an HttpResponce or IDisposable reference runs
        /// the base Dispose.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            _certificate?.Dispose();
            _certificate = null;
            GC.SuppressFinalize(this);
        }
    }
}
