/*
 * Runs a TCP client connection as a media object. The constructor only stores ip, port and the
 * texths flag. OpenImpl connects a fresh TcpClient, or OpenWithConnection adopts an already
 * connected socket; both then start ConnectionThread. That thread polls the socket and raises
 * RX_BYTES until bPortOpen is cleared, then raises DISCONNECTED and tears the connection down.
 * bPortOpen is the state shared across threads: CloseImpl clears it and waits on isConnThreadDead,
 * and ReadImpl clears it when ReadByte reports a broken connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Net.Sockets;

using Norvinia.Configuration;
using Norvinia.Diagnostics;

namespace Norvinia.Media
{
    public class MediaSocketTcpClient : IMediaInterface
    {
        public new const String mediaName = "sockettcp";
        /// <summary>
        /// Serves as the initial port and as the fallback in GetUniqConnIdFromSettings.
        /// </summary>
        public const int cDefaultPort = 55555;

        // default values, can be changed by settings in the constructor
        protected bool cfgTextHandshake = false;

        /// <summary>
        /// Loop condition of ConnectionThread; set by OpenImpl and OpenWithConnection, cleared by
        /// CloseImpl or by ReadImpl on a broken connection.
        /// </summary>
        protected bool bPortOpen = false;
        protected Thread thConnThread;
        protected bool bDataAvailable = false;
        protected Socket clientSocket = null;

        protected string hostname = "localhost";
        protected int iPortNr = cDefaultPort;
        protected TcpClient tcpclnt = new TcpClient();
        /// <summary>
        /// In microseconds, as Socket.Poll expects, so 3000 is 3 ms; SetReadingTimeoutImpl replaces
        /// it.
        /// </summary>
        protected int iPollTimeOutUs = 3000;

        // Synchronization
        protected AutoResetEvent isConnThreadDead = new AutoResetEvent(false);
        /// <summary>
        /// Lock object that makes ReadByte calls run one at a time.
        /// </summary>
        protected object lo = new object();
        
        public MediaSocketTcpClient(Dictionary<string, string> parameters)
        {
            // IP address or DNS name
            hostname = FlexSettings.GetWithDefaultValue(parameters, "ip", "127.0.0.1");
            
            // parse port number - it can be a bit complex
            string devPort = FlexSettings.GetWithDefaultValue(parameters, "port", iPortNr.ToString());
            if (devPort.ToLower() == "norvinia" || devPort.ToLower() == "satelnms" || devPort.ToLower() == "norvinia_nms") devPort = "55555";
            iPortNr = FlexSettings.GetWithDefaultValue(devPort, (UInt16)iPortNr);
            // if we should use text handshake (XON - XOFF)
            cfgTextHandshake = FlexSettings.GetBoolWithDefaultValue(parameters, "texths", false);
        }

        /// <summary>
        /// Adopts a socket connected elsewhere and starts ConnectionThread on it; hostname and port
        /// keep their configured values. When already open it returns false and leaves the given
        /// socket unused.
        /// </summary>
        public bool OpenWithConnection(Socket connectedSocket)
        {
            if(!this.IsOpen())
            {
                clientSocket = connectedSocket;
                tcpclnt = new TcpClient(); // a closed client can't be reused
                tcpclnt.Client = clientSocket;

                bPortOpen = true;

                isConnThreadDead.Reset();
                thConnThread = new Thread(ConnectionThread);
                thConnThread.Start();
                return true;
            }
            return false;
        }

        public Socket GetSocket()
        {
            return clientSocket;
        }

        public override string GetMediaName()
        {
            return MediaSocketTcpClient.mediaName;
        }

        public override string GetUniqueConnectionId()
        {
            return hostname + ":" + iPortNr.ToString();
        }

        public override bool IsTextHandshakeSelected()
        {
            return cfgTextHandshake;
        }

        /// <summary>
        /// Does nothing when already open. A connect that throws becomes a new exception naming
        /// host:port. A connect that succeeds but fails IsConnected is only logged, and the media
        /// stays closed with no thread.
        /// </summary>
        protected override void OpenImpl()
        {
            if (!this.bPortOpen)
            {
                String strSocketSettings = hostname + ":" + iPortNr.ToString();
                try
                {
                    tcpclnt = new TcpClient(); // a closed client can't connect again
                    tcpclnt.Connect(hostname, iPortNr);
                    if (IsConnected(tcpclnt.Client))
                    {
                        bPortOpen = true;
                    }
                    else
                    {
                        Trace.WriteLine("MediaSockTcpCli.OpenImpl: Could not connect to " + strSocketSettings);
                    }
                }
                catch (Exception)
                {
                    this.bPortOpen = false;
                    thConnThread = null;
                    Trace.Warn("MediaSockTcpCli.OpenImpl: socket failed to connect to " + strSocketSettings);
                    throw new Exception("Socket failed to connect to " + strSocketSettings);
                }
                if (this.IsOpen())
                {
                    isConnThreadDead.Reset();
                    thConnThread = new Thread(ConnectionThread);
                    thConnThread.Start();
                }
            }
        }

        protected override void SetReadingTimeoutImpl(int timeOutMs)
        {
            // Converts milliseconds to microseconds, e.g. 100 ms becomes 100000, for the polls in
            // ConnectionThread and ReadByte.
            iPollTimeOutUs = timeOutMs * 1000;
        }

        protected override void SetWritingTimeoutImpl(int timeOutMs)
        {
            throw new InvalidOperationException("Not implemented!");
        }

        /// <summary>
        /// CONNECTED is raised from this thread; each pass then waits up to iPollTimeOutUs for
        /// readability. After the loop it raises DISCONNECTED and tears down the stream, the socket
        /// and the client, and only then sets isConnThreadDead, so CloseImpl returns after
        /// teardown.
        /// </summary>
        private void ConnectionThread()
        {
            isConnThreadDead.Reset();

            Trace.Debug("MediaSockTcpCli.ConnThrd " + this.GetUniqueConnectionId() + " Thread start");

            MakeDelegateCall(IMediaInterface.eventCode.CONNECTED);
            do
            {
                if (base.IsEventHandlerHooked)
                {
                    // A SelectRead poll is also true once the peer has closed, so RX_BYTES is
                    // raised then too. The following ReadImpl finds no data, ReadByte returns -2,
                    // and bPortOpen is cleared, which ends this loop.
                    bDataAvailable = tcpclnt.Client.Poll(iPollTimeOutUs, SelectMode.SelectRead);
                    if (bDataAvailable)
                    {
                        MakeDelegateCall(IMediaInterface.eventCode.RX_BYTES);
                    }
                }
                else
                {
                    bDataAvailable = false;
                }

                if (!bDataAvailable)
                {
                    Thread.Sleep(1);
                }

            } while (bPortOpen);

            Trace.Debug("MediaSockTcpCli.ConnThrd " + this.GetUniqueConnectionId() + " terminating 1/2");
            MakeDelegateCall(IMediaInterface.eventCode.DISCONNECTED);
            Trace.Debug("MediaSockTcpCli.ConnThrd " + this.GetUniqueConnectionId() + " terminating 2/2");
            // Each teardown step has its own try, so a failure in one does not skip the rest.
            try
            {
                tcpclnt.GetStream().Close();
            }
            catch (Exception)
            {
            }
            try
            {
                tcpclnt.Client.Disconnect(true);
            }
            catch (Exception)
            {
            }
            try
            {
                tcpclnt.Close();
            }
            catch (Exception)
            {
            }

            isConnThreadDead.Set();
            // mark to the owner that we're not anymore using the thread
            thConnThread = null;
        }

        public override bool IsOpen()
        {
            return bPortOpen;
        }

        /// <summary>
        /// Writes only when open and IsConnected passes; write exceptions are discarded, so a
        /// failed send is silent.
        /// </summary>
        protected override void WriteImpl(byte[] buffer, int offset, int count)
        {
            if (this.IsOpen() && IsConnected(tcpclnt.Client))
            {
                try
                {
                    Stream strWrite = tcpclnt.GetStream();
                    strWrite.Write(buffer, offset, count);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Fast path when more than one byte is buffered: it reads min(Available, maxcount) in one
        /// Receive, so Available 10 with maxcount 4 reads 4. With 0 or 1 bytes buffered it falls
        /// back to ReadByte, one byte at a time, each call possibly waiting on Poll.
        /// </summary>
        protected override int ReadImpl(byte[] buffer, int offset, int maxcount)
        {
            int count = 0;
            if (IsOpen())
            {
                int dataAvail = tcpclnt.Client.Available;
                if (dataAvail > 1)
                {
                    // read all
                    count = dataAvail;
                    if(count > maxcount) count = maxcount;

                    byte[] tmpbuf = new byte[count];

                    tcpclnt.Client.Receive(tmpbuf, count, SocketFlags.None);
                    
                    for (int i = 0; i < count; i++)
                    {
                        buffer[offset + i] = tmpbuf[i];
                    }

                    Trace.Bytes("MediaSockTcpCli.ReadImpl ( " + 
                        this.GetUniqueConnectionId() +
                        "): Fast method read " + count.ToString() + " bytes");

                    return count;
                }
                
                // read byte by byte otherwise
                int rxByte = 0;
                // Stops at maxcount, at -1 (nothing readable within the poll time, or Receive gave
                // no byte), or at -2.
                while (count < maxcount && rxByte >= 0)
                {
                    rxByte = ReadByte();
                    if (rxByte >= 0)
                    {
                        buffer[offset + count++] = (byte)rxByte;
                    }
                    if (rxByte == -2)
                    {
                        Trace.Debug("MediaSockTcpCli.ReadImpl ( " +
                            this.GetUniqueConnectionId() + "): detected broken connection.");
                        // Clearing bPortOpen ends ConnectionThread, which then raises
                        // DISCONNECTED.
                        bPortOpen = false;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Returns a byte value 0-255, -1 when no byte arrived, or -2 when the connection is judged
        /// broken. One call can wait on up to three polls: the fixed 3000 µs check in IsConnected,
        /// the error poll and the read poll.
        /// </summary>
        protected int ReadByte()
        {
            int c = -1;
            
            lock (lo)
            {
                if (IsOpen())
                {
                    if (IsConnected(tcpclnt.Client))
                    {
                        // A true error-mode poll or a socket no longer marked Connected both count
                        // as broken.
                        if (tcpclnt.Client.Poll(iPollTimeOutUs, SelectMode.SelectError))
                        {
                            return -2;
                        }
                        if (!tcpclnt.Client.Connected)
                        {
                            return -2;
                        }
                        try
                        {
                            // Poll
                            if (tcpclnt.Client.Poll(iPollTimeOutUs, SelectMode.SelectRead))
                            {
                                // a bit reinvented receive method,
                                // available should be 0 here

                                Byte[] buffer = new Byte[1];

                                // Receive returning 0 means the peer shut down in order; here that
                                // yields -1, not -2.
                                c = tcpclnt.Client.Receive(buffer, 1, SocketFlags.None);
                                if (c == 1)
                                {
                                    // send one byte
                                    c = buffer[0];
                                }
                                else
                                {
                                    // host reset? connection broken?
                                    c = -1;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // need to reconnect, notify up
                            c = -2;
                        }
                    }
                    else
                    {
                        // need to reconnect, notify up
                        c = -2;
                    }
                }
            }

            return c;
        }

        /// <summary>
        /// Acts only while open. The thread reference is read before bPortOpen is cleared, and the
        /// wait has no timeout, so this blocks until ConnectionThread finishes teardown. After a
        /// broken connection in ReadImpl, IsOpen is already false and nothing happens here.
        /// </summary>
        protected override void CloseImpl()
        {
            if (IsOpen())
            {
                Trace.Debug("MediaSockTcpCli.CloseImpl ( " +
                    this.GetUniqueConnectionId() + "): request conn thread close WAIT");

                bool FlagConnThreadOpened = (thConnThread != null);
                
                // request thread to kill itself
                this.bPortOpen = false;
                // wait till thread is terminated only if it was opened
                if (FlagConnThreadOpened)
                {
                    isConnThreadDead.WaitOne();
                }

                Trace.Debug("MediaSockTcpCli.CloseImpl ( " +
                    this.GetUniqueConnectionId() + "): request conn thread close DONE");
            }
        }

        /// <summary>
        /// Determines whether the socket is still connected:
        /// a socket that is readable but has no data available is considered disconnected.
        /// </summary>
        /// <param name="socket"></param>
        /// <returns></returns>
        private bool IsConnected(Socket socket)
        {
            // This is how you can determine whether a socket is still connected.
            bool blockingState = tcpclnt.Client.Poll(3000, SelectMode.SelectRead);
            // blocking state is true if connection is down
            if ((blockingState) & 
                (tcpclnt.Client.Available == 0))
            {
                // Readable with zero bytes available means the peer closed or reset; any other
                // result, including not readable within 3000 µs, counts as connected.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reconfiguring an existing TCP media always throws.
        /// </summary>
        protected override void ApplyMediaImpl(string mediaName, Dictionary<string, string> parameters)
        {
            throw new NotSupportedException("MediaSockTcpCli.ApplyMediaImpl: not supported");
        }

        public override bool IsDataToReadAvailable()
        {
            return (tcpclnt.Client.Available > 0);
        }

        public static String GetUniqConnIdFromSettings(Dictionary<string, string> parameters)
        {
            string conn = "sockettcp:" + FlexSettings.GetWithDefaultValue(parameters, "ip", "127.0.0.1") + ":";
            string devPort = FlexSettings.GetWithDefaultValue(parameters, "port", cDefaultPort.ToString());
            UInt16 iPort = FlexSettings.GetWithDefaultValue(devPort, cDefaultPort);
            conn += iPort.ToString();
            return conn;
        }
    }
}
