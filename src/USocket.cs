/*
 * Implements a minimal server side of the WebSocket protocol as extension methods over a raw
 * Socket and its NetworkStream. HandShake must run first: it answers the client's HTTP upgrade
 * request and sets a static flag that GetData checks before it decodes anything. GetData then
 * reads one client frame and unmasks its payload, while SendMessage splits outgoing text into
 * unmasked frames of at most 125 bytes. Dispose and IsConnected manage the socket's lifetime, and
 * the remaining private helpers build the upgrade response and frame headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace norleRen
{
    internal static class USocket
    {
        // static
        static readonly Encoding _encoding = Encoding.UTF8;

        /// <summary>
        /// Fixed GUID that the WebSocket handshake appends to the client's key before hashing;
        /// clients recompute the same value, so it must not change.
        /// </summary>
        static readonly string _magicString = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// Captures the rest of the key header line; since . stops at a newline but not at a
        /// carriage return, HandShake trims the capture.
        /// </summary>
        static readonly Regex _regexSwk = new Regex("Sec-WebSocket-Key: (.*)");

        // field
        static bool _isHandShake = false;

        // IPAddress
        internal static IPAddress ConvertIPAddress(this Socket socket) => socket.GetIPEndPoint().Address;

        // IPEndPoint
        internal static IPEndPoint GetIPEndPoint(this Socket socket) => (IPEndPoint)socket.RemoteEndPoint;

        // socket's IsIsConnected
        internal static bool IsConnected(this Socket socket)
        {
            // Poll with zero timeout reports readable both when the peer has closed and when
            // unread data is waiting, so either case yields false here.
            if (socket == null || !socket.Connected) return false;
            else return !(socket.Poll(0, SelectMode.SelectRead));
        }

        // HandShake
        internal static NetworkStream HandShake(this Socket socket)
        {
            // Shared by every socket: once any handshake has started, GetData on any stream stops
            // returning null.
            _isHandShake = true;

            // With these timeouts a silent client makes Read throw after five seconds instead of
            // blocking the caller indefinitely.
            NetworkStream ns = new NetworkStream(socket)
            {
                ReadTimeout = 5000,
                WriteTimeout = 5000
            };

            // 저장 Receive
            byte[] byteRecv = new byte[1024];
            // A single read of at most 1024 bytes is taken to hold the whole upgrade request.
            int n = ns.Read(byteRecv, 0, byteRecv.Length);
            string strRecv = _encoding.GetString(byteRecv, 0, n);

            string swkaSha1Base64 = _regexSwk.Match(strRecv).Groups[1].Value.Trim() + _magicString;
            // The accept value is Base64 of the SHA-1 hash of the key plus the fixed GUID,
            // returned in the 101 response.
            byte[] byteSend = Header(Convert.ToBase64String(SHA1.Create().ComputeHash(_encoding.GetBytes(swkaSha1Base64))));

            // HandShake...
            ns.Write(byteSend, 0, byteSend.Length);

            return ns;
        }

        // GetData
        internal static string GetData(this NetworkStream ns)
        {
            // Returns null until a handshake has run, so callers can tell that case apart from the
            // fallback identifier.
            if (!_isHandShake) return null;

            // Fallback result when the frame is not a masked data frame or any read fails; the
            // random GUID makes it unique, so it never matches an earlier client.
            string guid = "test" + Guid.NewGuid().ToString();

            try
            {
                byte[] respons = new byte[256];
                int n = ns.Read(respons, 0, respons.Length);
                // Example: a masked text frame carrying "hi" starts 0x81 0x82, giving mask true,
                // msgLength 2 and index 2; the mask key sits at bytes 2 to 5 and the payload at 6
                // and 7.
                bool mask = (respons[1] & 0b10000000) != 0;
                int msgLength = respons[1] & 0b01111111, index = 2;

                // 126 과 127 은 뒤따르는 2 바이트나 8 바이트가 길이
                if (msgLength == 126) { msgLength = (respons[2] << 8) + respons[3]; index = 4; }
                else if (msgLength == 127) { msgLength = (int)IPAddress.NetworkToHostOrder(BitConverter.ToInt64(respons, 2)); index = 10; }

                // 제어 프레임(close, ping 등)은 데이터가 아님
                if (mask && (respons[0] & 0b00001000) == 0)
                {
                    // 마스크 키와 본문이 모두 도착할 때까지 읽음
                    if (index + 4 + msgLength > respons.Length) Array.Resize(ref respons, index + 4 + msgLength);
                    // Reads until the mask key and the whole payload are buffered; a zero-byte
                    // read from a closed stream ends the loop early, and r starts at 1 only to
                    // enter it.
                    for (int r = 1; r > 0 && n < index + 4 + msgLength; n += r) r = ns.Read(respons, n, respons.Length - n);

                    byte[] decoded = new byte[msgLength];
                    byte[] mask_key = new[] { respons[index + 0], respons[index + 1], respons[index + 2], respons[index + 3] };
                    // Moves index past the mask key so it points at the first payload byte.
                    index += 4;

                    // Each payload byte is XORed with mask key byte i mod 4, undoing the masking
                    // clients apply to every frame they send.
                    for (int i = 0; i < msgLength; i++)
                        decoded[i] = (byte)(respons[index + i] ^ mask_key[i % 4]);

                    string strRecv = _encoding.GetString(decoded);
                    return strRecv;
                }
            }
            catch (Exception) { }
            return guid;
        }

        // WebSocket data transfer...
        internal static void SendMessage(this NetworkStream ns, string message)
        {
            try
            {
                // Segments of 125 bytes keep each length inside the 7-bit length field, so no
                // extended length bytes are needed; an empty message still yields one empty frame.
                Queue<byte[]> queue = new Queue<byte[]>(GenerateSegment(_encoding.GetBytes(message), 125));

                // Comparing against count marks the first frame: only it carries the text opcode,
                // every later frame is a continuation.
                int count = queue.Count;
                while (queue.Count > 0)
                {
                    int header;

                    if (queue.Count > 1) header = GetHeader(false, !(queue.Count == count));  // 0b0000
                    else header = GetHeader(true, !(queue.Count == count));  // 0b1000

                    byte[] sendBuffer = queue.Dequeue();
                    // Example for a 300-byte message: frames of 125, 125 and 50 bytes get headers
                    // 0x01 0x7D, 0x00 0x7D and 0x80 0x32, with FIN and opcode in the first byte,
                    // the length in the second and the mask bit clear.
                    header = (header << 7) + sendBuffer.Length;

                    ns.Write(IntToByteArray((ushort)(header)), 0, 2);
                    ns.Write(sendBuffer, 0, sendBuffer.Length);
                }
            }
            catch (Exception) { }
        }

        // Disposr
        internal static void Dispose(ref Socket socket, bool reUse = false)
        {
            if (socket == null) return;

            try
            {
                // Shutdown and Disconnect are tried only on a connected socket; an exception skips
                // the rest of the try, but the finally block still closes, disposes and nulls the
                // caller's variable.
                if (socket.IsConnected())
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Disconnect(reUse);
                }
            }
            catch (Exception) { return; }
            finally
            {
                socket?.Close();
                socket?.Dispose();
                socket = null;
            }
        }

        // isAddress (사용 되지 않음.)
        internal static bool IsAvalableAddress()
        {
            return true;
        }

        static byte[] Header(string swkaSha1Base64)
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("HTTP/1.1 101 Switching Protocols");
            // The R format gives the RFC 1123 date form; the empty AppendLine below ends the
            // header block.
            builder.AppendLine(string.Format("Date: {0:R}", DateTime.UtcNow));
            builder.AppendLine("Connection: Upgrade");
            builder.AppendLine("Upgrade: websocket");
            builder.AppendLine("Sec-WebSocket-Accept: " + swkaSha1Base64);
            builder.AppendLine();

            return _encoding.GetBytes(builder.ToString());
        }

        // 데이터 size 합 (UTF-8 바이트로 나눔)
        static IEnumerable<byte[]> GenerateSegment(byte[] original, int size)
        {
            // While more than size bytes remain a full chunk is emitted, and the remainder,
            // possibly empty, comes last. Example: 250 bytes with size 125 yields two 125-byte
            // chunks.
            int i = 0, length = original.Length;
            while ((length - i) > size)
            {
                yield return original.Skip(i).Take(size).ToArray();
                i += size;
            }
            yield return original.Skip(i).ToArray();
        }

        /// <summary>
        /// Addition binds tighter than the last shift: final true with continuation false gives
        /// (128 + 1) &lt;&lt; 1 = 258, which SendMessage shifts left by 7 to 0x8100, FIN plus text
        /// opcode; final false with continuation false gives 2, i.e. 0x0100.
        /// </summary>
        static int GetHeader(bool finalFrame, bool continuationFrame)
            => ((finalFrame ? 1 : 0) << 1 << 1 << 1 << 4) + (!continuationFrame ? 1 : 0) << 1;

        /// <summary>
        /// Returns the two bytes in big-endian network order whatever the host byte order; 0x8132
        /// becomes 0x81, 0x32.
        /// </summary>
        static byte[] IntToByteArray(ushort value)
        {
            byte[] intBytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) Array.Reverse(intBytes);
            return intBytes;
        }
    }
}
