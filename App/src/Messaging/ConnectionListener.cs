using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using App.Pipes;
using App.Resources;

namespace Messaging
{
    public class ConnectionListener
    {
        public delegate bool ConnectionEventHandler(ConnectionListener src, bool evt, ConnectionContext evd);

        private ConnectionEventHandler _connEventHandler;

        protected bool _bPortOpen = false;

        protected string _hostname = StringTable.CachedString869();

        protected int _portnumber = 8181;

        protected TcpListener _myList;

        protected String _protocol;

        private Thread _LThread;

        protected bool _bContinueRunning;

        private bool _permission;

        private bool _isTextProtocol;

        private object _lockObject = new Object();

        // constructors
        public ConnectionListener()
        {
        }

        public ConnectionListener(ConnectionEventHandler ptr)
        {
            SetConnectionHandler( ptr );
        }

        public void SetConnectionHandler(ConnectionEventHandler ptr)
        {
            _connEventHandler = ptr;
        }

        // methods
        private void EvtHandlerConnection(bool permission, ConnectionContext uu)
        {
            if (_connEventHandler != null)
            {
                _connEventHandler(this, permission, uu);
            }
        }

        public void SetPermission(bool givenPermission)
        {
            _permission = givenPermission;
        }

        // open port to accept connections
        public bool Start(string hostname, int portnumber, String protocol, bool bIsTextProtocol)
        {
            if (!_bPortOpen) 
            {
                _hostname = hostname;
                _portnumber = portnumber;
                _protocol = protocol;
                _isTextProtocol = bIsTextProtocol;
    
                System.Net.IPAddress ipLocalhost = System.Net.IPAddress.Parse(_hostname);

                try
                {
                    _myList = new System.Net.Sockets.TcpListener(ipLocalhost, _portnumber);
                    _myList.Start();
                }
                catch (Exception ex)
                {
                    Logger.E("TCP Listener could not be opened. Exception: " + ex.ToString());
                    return false;  // cannot start listener
                }

                _bContinueRunning = true;
           
                _bPortOpen = true; 
                _LThread = new Thread(this.ListenLoop);
                _LThread.Start();

                return true;
            }
    
            return false;
        }

        // thread for listening for connections
        public void ListenLoop()
        {
            Logger.H("ThreadListenConn for " + _hostname + ":" + _portnumber.ToString());

            while (_bContinueRunning)
            {
                if (_myList.Pending()) 
                { 
                    Logger.H("_TP_ Received connection for " + _portnumber.ToString());

                    Socket clientSocket = _myList.AcceptSocket();

                    SocketTcpMedia aClient = new SocketTcpMedia( new Dictionary<string, string>() { { "ipaddress", ((IPEndPoint)clientSocket.RemoteEndPoint).Address.ToString() }, 
                                                                              { "ipportnr" , ((IPEndPoint)clientSocket.RemoteEndPoint).Port.ToString() }, 
                                                                              { "text",  _isTextProtocol.ToString().ToLower() } } );

                    aClient.Attach(clientSocket); 

                    OnMediaConnected( aClient );
                }

                Thread.Sleep(1);
            }

            Logger.H("ThreadListenConn stopped for " + _hostname + ":" + _portnumber.ToString());
        }

        public void OnMediaConnected(SocketTcpMedia aClient) 
        {
            // Create Session
            string uniqueConnectionIdentifier = aClient.GetEndpoint();

             Logger.H("Client socket connected from " + uniqueConnectionIdentifier + " to " + _protocol);

             ConnectionContext theMediaStruct = new ConnectionContext( aClient, _protocol, uniqueConnectionIdentifier );

            // Invoke callback Connection Event Handler if it exists
            EvtHandlerConnection(true, theMediaStruct);

            Logger.g("Connection established with " + aClient.GetRvcid().RemoteEndPoint +  ". From " + uniqueConnectionIdentifier);
        }

        // close port to accept connections
        public void Stop()
        {
            if (_bPortOpen)
            {
                Logger.b(" Closing listener");

                _bContinueRunning = false;
    
                Logger.b(" Wait to join, listener");

                _LThread.Join(); // wait to be done

                Logger.b(" Close port, listener");

                _myList.Stop();
                _bPortOpen = false;
            }
        }

    }
}
