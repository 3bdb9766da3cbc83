using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using Messaging;
using App.Contracts;
using App.Resources;

namespace App.Pipes
{
    public class LoopbackMedia : ConnectionBase
    {
        public const string mediaName = "loopback";

        public const string CfgIdKey = "id";                              // loop-back identifier

        public const string CfgUniqOptsKey = "uniqopts";             // unique options for id QoS mechanisms, session id

        public const string CfgOptsKey = "opts";                              // unique options for id QoS mechanisms, session id

        protected bool bMediaOpen = false;

        protected Thread thConnThread;

        protected bool bDataAvailable;

        protected int diagBytesWritten = 0;

        private string id = "default";

        private string uniqopts = "";

        private string opts = "";   // initialise will have been called with configuration

        protected int iPollTimeOutUs = 3000;

        protected AutoResetEvent isConnThreadDead = new AutoResetEvent(false);

        protected object ReadLock = new object();  // lock object

    
    
        protected System.Threading.Mutex incomingDataMutex = new Mutex();
    
        protected List<byte> incomingData = new List<byte>();

        protected System.Threading.Mutex outgoingDataMutex = new Mutex();
    
        protected List<byte> outgoingData = new List<byte>();

        protected string readInFile = "";
        
        public LoopbackMedia(Dictionary<string,string> cfg)
        {
            id =         ConfigStore.A(cfg, CfgIdKey, "default");
            uniqopts =   ConfigStore.A(cfg, CfgUniqOptsKey, "");
            opts =       ConfigStore.A(cfg, CfgOptsKey, "");
            readInFile = ConfigStore.A(cfg, StringTable.ZK(), "");
        }

        // -------------------------------
        // Protected methods

        override public string GetHost()
        {
            return mediaName;
        }

        override public string GetEndpoint()
        {
            string cid = GetHost() + "://" + id;

            if (!string.IsNullOrEmpty(uniqopts))
              cid += " " + uniqopts;

            return cid;
        }

        override public bool IsReady()
        {
            return false;
        }

        override protected void OpenRaw()
        {
            //This implementation of media as loop-back does not use hostname, port, or any other remote connection info.
    
            if (!bMediaOpen)
            {
                string logId = "loop-back://" + id.ToString();

                try
                {
                    bMediaOpen = true;
                }
                catch (Exception)
                {
                    bMediaOpen = false;
                    thConnThread = null;
                    Logger.e("Unable to instantiate loop-back. " + logId);
                    throw new Exception("Unable to instantiate loop-back. " + logId);
                }

                // check for start of listening thread
                if (IsOpen())
                {  // start thread to handle communication
                    isConnThreadDead.Reset();
                    thConnThread = new Thread(run);
                    thConnThread.Start();
                }
            }
        }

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
            isConnThreadDead.Reset();

            Logger.H("Run " + this.GetEndpoint() + " started. RVCID=??? ");

            RaiseEvent(ConnectionEvent.CONNECTED);

            do
            {
                if (this.HasEventHandler())
                {
                    bDataAvailable = (incomingData.Count > 0);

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
            while (bMediaOpen);

            Logger.H("Run " + this.GetEndpoint() + " port about to close. " + "In thConnThread.");

            RaiseEvent(ConnectionEvent.DISCONNECTED);


            Logger.H("Run " + this.GetEndpoint() + " disconnect");

            isConnThreadDead.Set();

            thConnThread = null;
        }


        // virtual methods

        override public bool IsOpen()
        {
            return bMediaOpen;
        }

        // write data methods
        // general utility methods for sending data
        // -- low level write
        override protected void WriteRaw(byte[] bytesOut, int offset, int length)
        {
            if (IsOpen())
            {
                diagBytesWritten += length;

                if ( readInFile.Length > 0)
                {
                    // the read in fram will contain the CRCs if required
                    byte[] newFileBytes = global::CommandArguments.BinaryCodec.a(File.ReadAllText(readInFile, Encoding.UTF8));
                    ProcessIncoming( new List<byte>(newFileBytes) );
                }

                if (!outgoingDataMutex.WaitOne(3000, false))
                {
                    return;
                }

                Logger.c("LoopBack queue outgoing length " + bytesOut.Length.ToString() + " new length " + outgoingData.Count.ToString() + ".");
                outgoingData.AddRange(bytesOut);
                Logger.c("LoopBack completed queue outgoing length " + bytesOut.Length.ToString() + " new length " + outgoingData.Count.ToString() + ".");

                outgoingDataMutex.ReleaseMutex();
            }
        }

        // Incoming loopback media management methods.
        override public int ProcessIncoming(List<byte> bytesToMove)
        {
            if (!incomingDataMutex.WaitOne(3000, false))
            {
                return 0;
            }
            Logger.c("LoopBack adding incoming length " + bytesToMove.Count.ToString() + " new length " + incomingData.Count.ToString() + ".");
            incomingData.AddRange(bytesToMove);

            incomingDataMutex.ReleaseMutex();

            return bytesToMove.Count;
        }

        override public List<byte> ReadPending()
        {
            ByteCollector lw = new ByteCollector();
            if (!outgoingDataMutex.WaitOne(3000, false))
            {
                return new List<byte>();
            }
            lw._listOfBytes = new List<byte>();
            outgoingData.ForEach(lw.AddByte);
            Logger.c("LoopBack Moving bytes outgoing, count of bytes = " + lw._listOfBytes.Count.ToString());

            outgoingData.Clear();

            outgoingDataMutex.ReleaseMutex();
            Logger.c("LoopBack Moved bytes outgoing, count of bytes = " + lw._listOfBytes.Count.ToString());

            return lw._listOfBytes;
        }

        override public int GetPendingCount()
        {
            if (outgoingDataMutex.WaitOne(3000, false))
            {
                outgoingData.Clear();
                outgoingDataMutex.ReleaseMutex();
            }

            if (incomingDataMutex.WaitOne(3000, false))
            {
                incomingData.Clear();
                incomingDataMutex.ReleaseMutex();
            }

            return 0;  // no underlying system queues to purge
        }

        // generic file-based reading and writing methods
        // -- read methods 
        override protected int ReadRaw( byte[] bytesIn, int offset, int count)
        {
            int bytesRead = 0;

            if (IsOpen())
            {
                if (!incomingDataMutex.WaitOne(2000, false))
                {
                    return 0;
                }
                int avail = incomingData.Count;
                incomingDataMutex.ReleaseMutex();
                if (avail == 0)
                {
                    return 0;
                }

                int b;

                do
                {
                    b = BuildUniqueMci();
                    if (b >= 0 && b < 256)
                    {
                        bytesIn[offset + (bytesRead++)] = (byte)b;
                    }

                } while (bytesRead < count && incomingData.Count > 0 && b >= 0);
            }

            return bytesRead;
        }

        protected int BuildUniqueMci()
        {
            int readValue = -1;
            lock (ReadLock)
            {
                if (IsOpen())
                {
                    if (!incomingDataMutex.WaitOne(100, false))
                    {
                        return -1;
                    }

                    if (incomingData.Count == 0)
                    {
                        incomingDataMutex.ReleaseMutex();
                        return -1;
                    }
                        
                    readValue = incomingData[0];
                    incomingData.RemoveAt(0);

                    incomingDataMutex.ReleaseMutex();
                }
            }

            return readValue;
        }

        override protected void CloseRaw()
        {
            if (IsOpen())
            {
                Logger.H("stopCommunication - loop-back closing - " + this.GetEndpoint());

                bool bWait4Thread = thConnThread != null;
                bMediaOpen = false;
                if (bWait4Thread)
                {
                    isConnThreadDead.WaitOne();
                }

                Logger.H("stopCommunication - Loopback closed - " + this.GetEndpoint());
            }
        }

        private bool IsClientConnected(Socket tcpSocketClient)
        {
            return true;
        }

        override protected void ApplyTargetConfig(string modeString, Dictionary<string, string> cfg)
        {

        }

        override public bool HasData()
        {
            return false;
        }

        static public string BuildMediaId(Dictionary<string,string> cfg)
        {
            return "loop-back://" + ConfigStore.A(cfg, LoopbackMedia.CfgIdKey, "default");
        }

        private sealed class ByteCollector
        {
            public List<byte> _listOfBytes;

            internal void AddByte(byte b)
            {
                _listOfBytes.Add(b);
            }
        }

    }
}
