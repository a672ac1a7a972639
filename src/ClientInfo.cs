using System;
using System.Net;
using System.Net.Sockets;

namespace norleRen
{
    public class ClientInfo : IDisposable
    {
        public IPAddress IP { get; set; }
        public Socket Socket { get; set; }
        public NetworkStream NetworkStream { get; set; }
        public string Guid { get; set; }

        public bool Sent { get; set; }
        /// <summary>
        /// Asks the socket each time rather than caching state.
        /// </summary>
        public bool IsConnected => USocket.IsConnected(Socket);

        public ClientInfo()
        {
        }

        public override string ToString() => string.Format("{0} => {1}", IP, Guid);

        public void Dispose()
        {
            try
            {
                // Shutdown before Close lets pending data be flushed; it fails on a peer that has
                // gone, and the socket and stream are closed all the same.
                try { Socket?.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                Socket?.Close();
                Socket?.Dispose();

                NetworkStream?.Close();
                NetworkStream?.Dispose();
            }
            catch (Exception) { }
            finally
            {
                Socket = null;
                NetworkStream = null;
            }
        }
    }
}
