/*
 * Keeps a TCP connection to one host and port alive in the background and passes received bytes to
 * a subclass. The public BeginConnect stores the target and queues the protected BeginConnect on
 * the thread pool. A successful connect sets peerSocket, raises Connected and starts a receive
 * loop: each completed read fills receiveBuffer, calls OnData with the byte count and then posts
 * the next read. A connect failure, a zero-byte read or a receive error drops the socket, waits
 * three seconds and connects again; receive-side drops also raise Disconnected. TrySend writes on
 * the same socket from the caller's thread.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace SBSSender
{
    public delegate void AsyncConnectionUpHandler();
    public delegate void AsyncConnectionDownHandler();

    public abstract class AsyncConnection
    {
        /// <summary>
        /// Callbacks run on background pool or socket-completion threads, not on the thread that
        /// called BeginConnect.
        /// </summary>
        public AsyncConnectionUpHandler Connected;
        public AsyncConnectionDownHandler Disconnected;

        /// <summary>
        /// Shared between the receive loop and OnData. OnData must consume the first byteCount
        /// bytes before it returns, because the next read overwrites them.
        /// </summary>
        protected readonly byte[] receiveBuffer = new byte[1024];
        protected string hostAddress;
        protected int hostPort;
        /// <summary>
        /// Null while not connected. It is set only after EndConnect succeeds and is cleared on
        /// each failure path.
        /// </summary>
        protected Socket peerSocket;

        protected abstract void OnData(int byteCount);

        public void BeginConnect(string host, int port)
        {
            hostAddress = host;
            hostPort = port;

            // Connecting happens off the caller's thread, so this returns at once. Failures show
            // up only as retries.
            ThreadPool.QueueUserWorkItem(
                o =>
                    {
                        BeginConnect();
                    });
        }

        public bool IsConnected
        {
            get
            {
                // Null before the first connect and between a drop and the next successful
                // connect.
                if (peerSocket == null)
                {
                    return false;
                }

                // Socket.Connected reflects the state as of the last operation. A peer that went
                // away silently can still read as connected until a send or receive fails.
                return peerSocket.Connected;
            }
        }

        protected virtual void OnConnected()
        {
            if (this.Connected != null)
                Connected();
        }

        protected virtual void OnDisconnected()
        {
            if (this.Disconnected != null)
                Disconnected();
        }

        protected void BeginConnect()
        {
            // Each attempt builds a new socket. A socket whose attempt fails is disposed below.
            Socket newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

            try
            {
                newSocket.BeginConnect(hostAddress, hostPort,
                    o =>
                    {
                        try
                        {
                            // EndConnect throws when the connect failed, which sends control to
                            // the retry branch. peerSocket is published only after this line
                            // succeeds, so IsConnected and TrySend never see a socket that has not
                            // finished connecting.
                            newSocket.EndConnect(o);
                            peerSocket = newSocket;
                            OnConnected();
                        }
                        catch (Exception e)
                        {
                            peerSocket = null;
                            newSocket.Dispose();
                            // Waits three seconds on the completion thread, then retries directly
                            // from it.
                            Thread.Sleep(3000);
                            BeginConnect();
                            return;
                        }

                        // The receive loop starts only after the Connected handlers have returned.
                        BeginReceive();
                    }, this);
            }
            catch (Exception e)
            {
                // Covers exceptions thrown synchronously by BeginConnect, using the same dispose,
                // pause and retry steps.
                peerSocket = null;
                newSocket.Dispose();
                Thread.Sleep(3000);
                BeginConnect();
            }
        }

        protected void BeginReceive()
        {
            try
            {
                // Reads up to 1024 bytes. The next read is posted only after OnData returns, so at
                // most one read is outstanding at a time.
                peerSocket.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None,
                        ev =>
                        {
                            int byteCount = 0;

                            try
                            {
                                byteCount = peerSocket.EndReceive(ev);
                            }
                            catch (Exception e)
                            {
                                // A failed read is treated like a closed connection by forcing the
                                // count to zero.
                                byteCount = 0;
                            }

                            if (byteCount == 0)
                            {
                                // Tears down the connection and reconnects on this completion
                                // thread after the pause. This receive loop ends here, and the
                                // next successful connect starts a new one.
                                peerSocket.Dispose();
                                peerSocket = null;
                                OnDisconnected();
                                Thread.Sleep(3000);
                                BeginConnect();
                                return;
                            }
                            OnData(byteCount);

                            BeginReceive();
                        }, null);
            }
            catch (Exception e)
            {
                // Reached when BeginReceive throws synchronously. Here the reconnect is queued to
                // the thread pool instead of being run inline.
                peerSocket.Dispose();
                peerSocket = null;
                OnDisconnected();
                Thread.Sleep(3000);
                ThreadPool.QueueUserWorkItem(
                    o =>
                    {
                        BeginConnect();
                    });
            }
        }

        public bool TrySend(byte[] data)
        {
            // Returns false at once when there is no connected socket, so data offered while
            // disconnected is dropped, not queued.
            if (!IsConnected)
            {
                return false;
            }
            try
            {
                int length = data.Length;
                int left = length;

                while (left > 0)
                {
                    // Blocking send that resumes after a partial write. For example, with 100
                    // bytes, if the first call writes 60, left becomes 40 and the next call sends
                    // from offset 100 - 40 = 60.
                    int bytesSent = peerSocket.Send(data, length - left, left, SocketFlags.None);
                    left -= bytesSent;
                    if (left < 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Any socket error is reported as false. Reconnecting is left to the receive loop.
                return false;
            }
            return true;
        }

    }
}
