/*
 * Runs a listening TCP socket that upgrades each incoming connection to a WebSocket and keeps a
 * list of connected clients keyed by remote IP and an identifier string. The constructor binds and
 * listens, Start launches a background loop that awaits Accept repeatedly, and Close stops
 * listening and disposes everything, so construction, Start and Close run in that order. Each
 * accepted connection is handshaken, its first message is read as its identifier, and its
 * ClientInfo replaces any earlier entry with the same IP and identifier. Nortify looks a client up
 * by those two values and sends it a message, with list access going through _lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using ojo3Utility.Tasks;

namespace norleRen
{
    public class WebSocket
    {
        /// <summary>
        /// Set only by the constructor; Start refuses to run when binding or listening failed.
        /// </summary>
        readonly bool _success;
        internal bool IsListening { get; private set; }
        Socket _socket;

        readonly object _lock = new object();
        /// <summary>
        /// Guarded by _lock because per-connection background tasks write it while GetClient,
        /// Nortify and Close read it; Close sets it to null.
        /// </summary>
        List<ClientInfo> _clients = new List<ClientInfo>();

        Task _task;
        CancellationTokenSource _ctsWeb;
        CancellationToken _cancelToken;

        // WebSocket
        internal WebSocket(IPAddress ip, int port)
        {
            try
            {
                IPEndPoint endpoint = new IPEndPoint(ip, port);

                _socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                _socket.Bind(endpoint);
                // Allows a backlog of 10 pending connections waiting for AcceptAsync.
                _socket.Listen(10);

                _success = true;
            }
            catch (Exception)
            {
                _success = false;
                // Close here disposes the partly built socket; IsListening is still false, so it
                // returns before touching the task or the clients.
                Close();
            }
        }

        // Start...
        internal bool Start()
        {
            // _success...
            if (!_success)  return false;
            IsListening = true;

            // WebSocket 세팅...
            _ctsWeb = new CancellationTokenSource();
            _cancelToken = _ctsWeb.Token;

            // The token only stops the task from starting if already cancelled; the loop itself
            // ends when Close clears IsListening.
            _task = Task.Run(async () =>
            {
                while (IsListening) await Accept();
            }, _cancelToken);

            // OK...
            return true;
        }

        // Client Connection Accept
        async Task Accept()
        {
            // _socket..
            if (_socket == null) return;

            Socket client = null;
            try
            {
                // client Connection wait
                client = await _socket.AcceptAsync();
                // The handshake runs inline on the accept loop, so the next accept waits until
                // this client's upgrade request arrives or the five-second read timeout throws.
                NetworkStream ns = client.HandShake();

                // Reading the identifier happens off the accept loop because GetData blocks until
                // the client's first frame arrives.
                _ = Task.Run(() =>
                {
                    // 기존 클라이언트를 찾아냄
                    string guid = ns.GetData();
                    IPAddress ip = client.ConvertIPAddress();

                    lock (_lock)
                    {
                        // IPs are compared by string form so separate IPAddress instances for one
                        // address match; a reconnect with the same IP and identifier replaces the
                        // old entry and closes its socket.
                        ClientInfo removeClient = _clients.FirstOrDefault(c => c.IP.ToString() == ip.ToString() && c.Guid == guid);

                        // IsConnected...
                        if (removeClient != null)
                        {
                            if (removeClient.IsConnected)
                            {
                                removeClient.Socket.Shutdown(SocketShutdown.Both);
                                removeClient.Socket.Close();
                            }

                            // 기존 Info 삭제...
                            _clients.Remove(removeClient);
                        }

                        // 새로운 Client info 맞춤.
                        removeClient = new ClientInfo
                        {
                            IP = ip,
                            Socket = client,
                            NetworkStream = ns,

                            Guid = guid,
                            Sent = false
                        };

                        // 새로운 preWorkInfo 맞춤.
                        _clients.Add(removeClient);
                    }
                });
            }
            catch (Exception) { client?.Close(); }
        }

        // Client Infomation
        internal ClientInfo GetClient()
        {
            // Returns the most recently registered client, or null when the list is empty.
            lock (_lock) return _clients.LastOrDefault();
        }

        // Websocket Client 대상으로 메시지 전달...
        internal void Nortify(string message, IPAddress ip, string guid, bool close = true)
        {
            // After Close, IsListening is false, so this returns before touching the list that
            // Close set to null.
            if (!IsListening) return;

            try
            {
                ClientInfo client;
                lock (_lock) client = _clients.Find(c => c.IP.ToString() == ip.ToString() && c.Guid == guid);

                if (client != null && client.IsConnected)
                {
                    client.NetworkStream.SendMessage(message);

                    // close..
                    if (close)
                    {
                        // With close, the default, the client is removed and disposed after one
                        // message, so a later Nortify with the same IP and identifier finds
                        // nothing.
                        lock (_lock) _clients?.Remove(client);
                        client.Dispose();
                    }
                }
            }
            catch (Exception e) 
            {
                Console.WriteLine(e);
            }
        }

        // 명시적 호출 (소켓이 정상적으로 침해 되지 않음...)
        internal void Close()
        {
            // The listener is disposed first and unconditionally, which also covers the
            // failed-constructor path; a pending AcceptAsync then throws and Accept's catch
            // handles it.
            USocket.Dispose(ref _socket, true);

            if (!IsListening) return;
            IsListening = false;

            // Task
            UTask.Dispose(ref _task, ref _ctsWeb, true);

            // Clients...
            lock (_lock)
            {
                // Only clients still reported connected are disposed; every entry is then dropped
                // and the list set to null.
                foreach (ClientInfo client in _clients) if (client.IsConnected) client.Dispose();
                _clients.Clear();
                _clients = null;
            }
        }
    }
}
