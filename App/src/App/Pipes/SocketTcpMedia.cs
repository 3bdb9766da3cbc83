using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Messaging;
using App.Contracts;

namespace App.Pipes
{
    public class SocketTcpMedia : ConnectionBase
    {
        public static string cDefaultHost = "";

        public static int    cDefaultPort = 55555;

        public const string mediaName     = "sockettcp";

        protected string hostname = cDefaultHost;

        protected int    iPortNr = cDefaultPort;

        protected bool   cfgTextHandshake;

        protected volatile bool bPortOpen;

        protected volatile bool bConnectionLost;

        protected TcpClient TcpConnection = new TcpClient();

        protected Thread thConnThread;

        protected volatile bool bDataAvailable;

        protected int iPollTimeOutUs = 3000;

        protected int iConnectionTimeoutMs = 4000;

        private object _bytesToReadLock = new object();

        protected AutoResetEvent isConnThreadDead = new AutoResetEvent(false);

        protected Socket clientSocket;  //socket client

        protected object ReadLock = new object();  // lock object

        //-----------CONSTRUCTORS----------//

        public SocketTcpMedia(Dictionary<string,string> cfg)
        {
            Config( cfg );
        }


        //-----------PUBLIC METHODS--------//

        // this is used for inbound connections.
        public bool Attach(Socket clntSkt)
        {
                    // connect to the client via passed socket
            if (!IsOpen())
            {
                clientSocket = clntSkt;
                TcpConnection.Client = clientSocket;
                bPortOpen = true;
                bConnectionLost = false;
                ConnectionOutBound = false;

                cidBytesRead = 0;
                cidStartReceived = false;
                cidWordMatchStart = new WordMatcher("#RVCID_START#");
                cidWordMatchEnd = new WordMatcher("#RVCID_END#");

                isConnThreadDead.Reset();
                thConnThread = new Thread(run);
                thConnThread.Start();
                return true;
            }

            return false;
        }

        public Socket GetRvcid()
        {
            return clientSocket;
        }

        //-----------PROTECTED METHODS--------//
        override public string GetHost()
        {
            return mediaName;
        }

        override public string GetEndpoint()
        {
            return hostname + ":" + iPortNr.ToString();
        }

        override public bool IsReady()
        {
            return cfgTextHandshake;
        }

        override protected void OpenRaw()
        {
            string optRVCID = "";

            if (RVCID.Length > 0)
            {
                optRVCID = " RVCID=" + RVCID;
            }

            if (!bPortOpen)
            {
                string completeHost = hostname + ":" + iPortNr.ToString() + optRVCID;

                if (RVCID.Length == 0 && hostname.Length > 0)  // outbound connection
                {
                    try
                    {
                        bConnectionLost = false;
                        TcpConnection = new TcpClient();

                        if (!TcpConnection.ConnectAsync( hostname, iPortNr).Wait( iConnectionTimeoutMs ))
                        {
                            thConnThread = null;
                            Logger.e("Could not connect");
                            throw new Exception("Could not connect to " + completeHost);
                        }
                    
                        if ( IsClientConnected( TcpConnection.Client ))
                        {
                            bPortOpen = true;
                            Logger.g("Connection request successful");
                        }
                        else
                        {
                            Logger.e("Unable to successfully connect to " + completeHost + ". Suspect connection not accepted.");
                        }
                    }
                    catch (Exception ex)
                    {
                        bPortOpen = false;
                        thConnThread = null;
                        Logger.e("Unable to successfully connect to " + completeHost + ".\n" + ex.Message);
                        throw new Exception("Unable to successfully connect to " + completeHost + ".\n" + ex.Message);
                    }
                }

                if (RVCID.Length > 0 || hostname.Length == 0) // inbound connection
                {
                    System.Threading.Thread.Sleep(1000);

                    throw new ApplicationException("Inbound connection factory not yet available for " + RVCID + ".");
                }

                // check for start of listening thread
                if (IsOpen())
                {  // start thread to handle communication
                    isConnThreadDead.Reset();
                    thConnThread = new Thread(run);
                    thConnThread.Start();
                }
           }

        } // connect

        override protected void ApplyTimeout(int timeout_us)
        {
            iPollTimeOutUs = timeout_us;
        }

        override protected void ApplyRetryLimit(int periodMs)
        {
            throw new InvalidOperationException("Not a serial connection, polling period not supported.");
        }


        private void run()
        {

            bool bRVCIDHeaderAlreadyRecieved = cidEndReceived;

            isConnThreadDead.Reset();

            Logger.H("Run " + this.GetEndpoint() + " started. RVCID=" + RVCID);

            RaiseEvent(ConnectionEvent.CONNECTED);

            do
            { 
                if (this.HasEventHandler())
                {
                    if (!ConnectionOutBound && cidEndReceived && !bRVCIDHeaderAlreadyRecieved)
                    {
                        bRVCIDHeaderAlreadyRecieved = true;

                        RaiseEvent(ConnectionEvent.UPSTREAM_RVCID_RCVD);
                    }

                    bDataAvailable = HasData();

                    if (bDataAvailable == true)
                    {
                        RaiseEvent(ConnectionEvent.RX_BYTES);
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
            }
            while (bPortOpen);

            Logger.H("Run " + this.GetEndpoint() + " port about to close. bConnectionLost=" + bConnectionLost.ToString().ToLower() +" In thConnThread.");

            if (bConnectionLost)
            {
                Logger.e("Run " + this.GetEndpoint() + " connection lost.");
            }

            if (!bConnectionLost)
            {
                RaiseEvent(ConnectionEvent.DISCONNECTED);
            }
            else
            {
                RaiseEvent(ConnectionEvent.CONNECTION_LOST);
            }
            
            Logger.H("Run " + this.GetEndpoint() + " flush Stream");
            Logger.H("Run " + this.GetEndpoint() + " close Stream");
            try
            {
                TcpConnection.GetStream().Close();
            }
            catch (Exception)
            { }

            Logger.H("Run " + this.GetEndpoint() + " disconnect");
            try
            {
                TcpConnection.Client.Disconnect(true);
            }
            catch (Exception) { }

            Logger.H("Run " + this.GetEndpoint() + " close TCPClient");
            try
            {
                TcpConnection.Close();
            }
            catch (Exception) { }

            isConnThreadDead.Set();

            Logger.H("Run " + this.GetEndpoint() + " Disconnect completed");

            if (bConnectionLost)
            {
                Logger.e("Run " + this.GetEndpoint() + " terminated. Connection lost");
            }

            thConnThread = null;
        }



        // virtual methods

        override public bool IsOpen()
        {
            return bPortOpen;
        }

        // write data methods
        // general utility methods for sending data
        // -- low level write
        override protected void WriteRaw(byte[] bytesOut, int offset, int length)
        {
            if (IsOpen())
            {
                if (IsClientConnected(TcpConnection.Client))  // if socket hasn't closed
                {
                    try
                    {
                        TcpConnection.GetStream().Write(bytesOut, offset, length);
                    }
                    catch (Exception e)
                    {
                        Logger.E("TX Exception: " + BuildUniqueMci());
                        ReportException(ConnectionEvent.TX_EXCEPTION, "TX Exception: " + e.Message);
                    }
                }
            }
        }

        // -- read methods 

        override protected int ReadRaw(byte[] bytesIn, int offset, int count)
            
        {
            int bytesRead = 0;

            if (IsOpen())
            {
                int available = TcpConnection.Client.Available;
                if (available > 1)
                {
                    bytesRead = available;
                    if (bytesRead > count)
                    {
                        bytesRead = count;
                    }

                    byte[] readBytes = new byte[bytesRead];

                    // read everything at once, much quicker
                    TcpConnection.Client.Receive(readBytes, bytesRead, SocketFlags.None);

                    for (int i = 0; i < bytesRead; i++)
                    {
                        bytesIn[offset + i] = readBytes[i];
                    }

                    Logger.c("TCP " + GetEndpoint() + " read " + bytesRead.ToString() + " bytes.");

                    ScanForCid(readBytes);

                    totalBytesRead += bytesRead;
                    return bytesRead;
                }
                else
                {
                    // read one byte at a time. slower
                    int readValue = 0;

                    while (bytesRead < count && readValue >= 0)
                    {
                        readValue = RaiseException();

                        if (readValue >= 0)
                        {
                            totalBytesRead++;

                            bytesIn[offset + (bytesRead++)] = (byte)readValue;

                            byte[] readBytes = new byte[1];
                            readBytes[0] = (byte)readValue;

                            ScanForCid(readBytes);
                        }

                        // if there has been a connection lost, then connection aborted, reset and exit; will cause outer do while loop to exit
                        if (readValue == -2)
                        {
                            bConnectionLost = true;

                            Logger.e("Read " + GetEndpoint() + " connection lost");

                            // prepare for reset
                            bPortOpen = false;
                        }
                    }
                }
            }


            return bytesRead;
        }

        protected int RaiseException()
        {
            int readValue = -1;
            lock (ReadLock)
            {
                if (IsOpen())
                {
                    // Read one byte from TCP
                    if (IsClientConnected(TcpConnection.Client))
                    {
                        if (TcpConnection.Client.Poll(iPollTimeOutUs, SelectMode.SelectError))
                        {
                            return -2;
                        }

                        if (!TcpConnection.Client.Connected)
                        {
                            return -2;
                        }

                        try
                        {
                            if (TcpConnection.Client.Poll(iPollTimeOutUs, SelectMode.SelectRead))
                            {
                                byte[] byteArray = new byte[1];
                                readValue = TcpConnection.Client.Receive(byteArray, 1, SocketFlags.None); // 0 is no data available or poll timeout
                                if (readValue == 1)
                                {
                                    readValue = byteArray[0];
                                }
                                else
                                {
                                    readValue = -1;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            readValue = -2;
                        }
                    }
                    else
                    {
                        readValue = -2;
                    }
                }
            }

            return readValue;
        }

        override protected void CloseRaw()
        {
            if (IsOpen()) // ensures thConnThread is not null
            {
                Logger.H("stopCommunication - SOCKET TCP closing - " + this.GetEndpoint());

                bool bWait4Thread = thConnThread != null;
                bPortOpen = false;
                if (bWait4Thread)
                {
                    isConnThreadDead.WaitOne();
                }

                Logger.H("stopCommunication - SOCKET TCP closed - " + this.GetEndpoint());
            }

        }

        private bool IsClientConnected(Socket tcpSocketClient)
        {
            bool part1 = TcpConnection.Client.Poll(3000, SelectMode.SelectRead);
            bool part2 = (TcpConnection.Client.Available == 0);

            if (part1 && part2)
                return false;
            else
                return true;
        }

        override protected void ApplyTargetConfig( string modeString, Dictionary<string, string> cfg)
        {
            bool bModeChange = false;
            bool bIsConnected = IsOpen( );

            if (String.Compare(modeString, GetHost(), true) != 0)  
            {
                throw new Exception("RVC-Media Not a socket TCP, cannot configure another comms type.");
            }

            string newHostname = cDefaultHost;
            int newPortnumber = cDefaultPort;

            Config(cfg, ref newHostname, ref newPortnumber );

            string curr_id = hostname + ":" + iPortNr.ToString();

            if (!(newHostname + ":" + newPortnumber.ToString()).Equals(curr_id))
            {
                bModeChange = true;
                CloseRaw();
            }

            Config(cfg);

            if (bModeChange)
            {
                if (bIsConnected)
                {
                    OpenRaw();
                }
            }
        }

        override public bool HasData()
        {
            if (!IsOpen())
            {
                return false;
            }

            bool bDataAvailable = false;

            lock (_bytesToReadLock)
            {
                try
                {
                    bDataAvailable = (TcpConnection.Client.Available > 0);
                }
                catch (Exception ex)
                {
                    bDataAvailable = false;
                    Logger.e("RVC-Media Exception in DataAvailable: " + ex.Message);
                }
            }

            return bDataAvailable;
        }

        public static string BuildEndpointName( Dictionary<string, string> cfg )
        {
            string hostname = cDefaultHost;
            int iPortNr     = cDefaultPort;

            Config(cfg, ref hostname, ref iPortNr);

            return "tcp://" + hostname + ":" + iPortNr.ToString();
        }

        // helper methods
        static private void Config(Dictionary<string, string> cfg, ref string hst, ref int p)
        {
            string remotehostname = "";

            Config(cfg, ref hst, ref p, ref remotehostname);
        }

        static private void Config(Dictionary<string, string> cfg, ref string hst, ref int p, ref string remotehostname)
        {
            string prt = "";

            hst = ConfigStore.A(cfg, "ipaddress", cDefaultHost);

            string[] hostnameAndPort = hst.Split(':');

            if (hostnameAndPort.Length == 2)
            {
                prt = hostnameAndPort[1];
                hst = hostnameAndPort[0];
            }
            else
            {
                prt = ConfigStore.A(cfg, "ipportnr", cDefaultPort.ToString());
            }

            remotehostname = ConfigStore.A(cfg, "name", "");

            if (prt.ToLower() == "tcp"
                || prt.ToLower() == "udp"
                || prt.ToLower() == "http")
            {
                prt = cDefaultPort.ToString();
            }

            p = ConfigStore.A(prt, (ushort)(cDefaultPort));
        }

        private void Config(Dictionary<string, string> cfg)
        {
            string remotehostname = "";

            Config(cfg, ref hostname, ref iPortNr, ref remotehostname);

            cfgTextHandshake = ConfigStore.A(cfg, "text", false);
        }

    }

}
