namespace Norvinia.Media
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    //-----------------------------------------------------------------------
    /// <summary>
    /// A general purpose TCP socket server class
    /// </summary>
    //-----------------------------------------------------------------------
    public class SocketTcpServer
    {
        //-----------------------------------------------------------------------
        /// <summary>
        /// Delegate for the event handler that gets called when we have connected
        /// by TCP to a remote system.
        /// </summary>
        /// <param name="server">The server object reporting the event</param>
        /// <param name="connected">True if the remote system has connected to us</param>
        /// <param name="ci">The client's info</param>
        /// <returns>True if we can accept, false to reject</returns>
        //-----------------------------------------------------------------------
        public delegate bool ClientConnectionEventDlg(SocketTcpServer server, bool connected, SocketTcpServerClientInfo ci);

        private ClientConnectionEventDlg _connEventHandler = null;

        private object _lockObject = new object();

        protected bool _bPortOpen = false;
        protected TcpListener _myList = null;
        protected string _hostname = "localhost";
        protected int _portnumber = 8181;
        protected string _protocol = null;
        
        private Thread _LThread;
        protected bool _bContinueRunning = false;
        private bool _permission = false;
        private bool _isTextProtocol = false;

        //-----------------------------------------------------------------------
        /// <summary>
        /// Create a SocketTcpServer with the default hostname and port number
        /// </summary>
        //-----------------------------------------------------------------------
        public SocketTcpServer()
        {
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Create a SocketTcpServer with the default hostname and port number
        /// </summary>
        //-----------------------------------------------------------------------
        public SocketTcpServer(ClientConnectionEventDlg handler)
        {
            SetConnectionEventHandler(handler);
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Allow setting of a call back to an event handler that gets called when
        /// a client connects or disconnects.
        /// </summary>
        /// <param name="handler">the event handler delegate</param>
        //-----------------------------------------------------------------------
        public void SetConnectionEventHandler(ClientConnectionEventDlg handler)
        {
            _connEventHandler = handler;
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Calls the event handler after connect or diconnect
        /// </summary>
        /// <param name="connected">True if connect</param>
        /// <param name="ci">The client's info</param>
        //-----------------------------------------------------------------------
        private void CallConnectionEventHandler(bool connected, SocketTcpServerClientInfo ci)
        {
            if (_connEventHandler != null)
            {
                _connEventHandler(this, connected, ci);
            }
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Give permission for the server to receive data or not.
        /// </summary>
        //-----------------------------------------------------------------------
        public void SetDataReceivePermission(bool permission)
        {
            _permission = permission;
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Start listening for TCP clients on the given local address and port
        /// </summary>
        /// <param name="host">The local ip address to listen on</param>
        /// <param name="port">The IP port to listen on</param>
        /// <param name="protocol">The protocol handed to connecting clients</param>
        /// <param name="isTextProtocol">Is the media transmitting ASCII text</param>
        /// <returns>True if open succeeded, false otherwise</returns>
        //-----------------------------------------------------------------------
        public bool Open(string host, int port, string protocol, bool isTextProtocol)
        {
            if (!_bPortOpen)
            {
                _hostname = host;
                _portnumber = port;
                _protocol = protocol;
                _isTextProtocol = isTextProtocol;

                IPAddress localAddr = IPAddress.Parse(_hostname);
                try
                {
                    _myList = new TcpListener(localAddr, _portnumber);
                    _myList.Start();
                }
                catch (Exception ex)
                {
                    Norvinia.Diagnostics.Trace.Error("SockTcpServer.Open: Listener creation failed: " + ex.ToString());

                    return false;
                }

                _bContinueRunning = true;
                _bPortOpen = true;

                _LThread = new Thread(new ThreadStart(this.ListenerThread));
                _LThread.Start();
                return true;
            }

            return false;
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Listener thread - waits for connect and accepts them. 
        /// Can interrupt with _bContinueRunning for thread shutdown
        /// </summary>
        //-----------------------------------------------------------------------
        public void ListenerThread()
        {
            Norvinia.Diagnostics.Trace.Debug("SockTcpServer.LstnrThrd START. Host=" + _hostname + ", port=" + _portnumber);

            while (_bContinueRunning)
            {
                if (_myList.Pending())
                {
                    Norvinia.Diagnostics.Trace.Debug("SockTcpServer.LstnrThrd:  Listen TRIGGERED, port=" + _portnumber);

                    Socket s = _myList.AcceptSocket();

                    // Create client
                    Dictionary<string, string> q = new Dictionary<string, string>();
                    q.Add("ip", ((IPEndPoint)s.RemoteEndPoint).Address.ToString());
                    q.Add("port", ((IPEndPoint)s.RemoteEndPoint).Port.ToString());
                    q.Add("texths", _isTextProtocol.ToString().ToLower());

                    MediaSocketTcpClient cl;

                    cl = new MediaSocketTcpClient(q);
                    cl.OpenWithConnection(s);

                    ClientConnected(cl);
                }

                // Poll the ports @ 1 ms
                Thread.Sleep(1);
            }

            Norvinia.Diagnostics.Trace.Debug("SockTcpServer.LstnrThrd STOP. Host=" + _hostname + ", port=" + _portnumber);
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Function called when a client accepts.
        /// </summary>
        /// <param name="msc">the client media created for the accepted socket</param>
        //-----------------------------------------------------------------------
        public void ClientConnected(MediaSocketTcpClient msc)
        {
            string uci = msc.GetUniqueConnectionId();

            Norvinia.Diagnostics.Trace.Debug("SockTcpServer.ClientConnected: uci=" + uci + " protocol=" + _protocol);
            Norvinia.Media.SocketTcpServerClientInfo ci = new Norvinia.Media.SocketTcpServerClientInfo(msc, _protocol, uci);

            CallConnectionEventHandler(true, ci);
            Norvinia.Diagnostics.Trace.Info("SockTcpServer.ClientConnected: accepted from " + msc.GetSocket().RemoteEndPoint + "  uci=" + uci);
        }

        //-----------------------------------------------------------------------
        /// <summary>
        /// Stop the thread and disconnect from the remote server.
        /// </summary>
        //-----------------------------------------------------------------------
        public void Close()
        {
            if (_bPortOpen)
            {
                Norvinia.Diagnostics.Trace.WriteLine("SockTcpServer.Close ");
                // Stop our thread processing
                _bContinueRunning = false;

                Norvinia.Diagnostics.Trace.WriteLine("SockTcpServer.Close LThread.Join() joining listenerthread....");
                _LThread.Join(); // Wait for thread to die

                Norvinia.Diagnostics.Trace.WriteLine("SockTcpServer.Close: myList.Stop....");
                _myList.Stop();

                _bPortOpen = false;
            }
        }
    }
}
