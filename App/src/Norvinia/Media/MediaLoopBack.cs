namespace Norvinia.Media
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Threading;

    public class MediaLoopBack : IMediaInterface
    {
        private int id = 0;

        public const string CfgIdKey = "id";

        public const string mediaName = "loopback";

        /// <summary>
        /// Is the media open?
        /// </summary>
        protected bool bMediaOpen = false;

        /// <summary>
        /// The connection thread
        /// </summary>
        protected Thread thConnThread = null;

        /// <summary>
        /// Have we signalled that we have data available to read
        /// </summary>
        protected bool bDataAvailable = false;

        /// <summary>
        /// The connection thread poll timeout in microseconds
        /// </summary>
        protected int iPollTimeOutUs = 3000;

        /// <summary>
        /// AutoResetEvent to signal the connection thread death event
        /// </summary>
        protected AutoResetEvent isConnThreadDead = new AutoResetEvent(false);

        protected object lockObject = new object();

        public MediaLoopBack(Dictionary<string, string> parameters)
        {
            id = Norvinia.Configuration.FlexSettings.GetIntWithDefaultValue(parameters, CfgIdKey, 0);
        }

        /// <summary>
        /// Return the IMedia operational mode
        /// </summary>
        /// <returns>The media name</returns>
        public override string GetMediaName()
        {
            return mediaName;
        }

        /// <summary>
        /// A (possibly) unique connection Id required for Umux
        /// </summary>
        /// <returns>The unique connection id</returns>
        public override string GetUniqueConnectionId()
        {
            return mediaName;
        }

        /// <summary>
        /// Is this media transferring ASCII text
        /// </summary>
        /// <returns>True if ASCII text</returns>
        public override bool IsTextHandshakeSelected()
        {
            return false;
        }

        /// <summary>
        /// Open the loopback media and start the connection thread
        /// </summary>
        protected override void OpenImpl()
        {
            if (!bMediaOpen)
            {
                string ipAndPort = "loopback:" + id.ToString();

                try
                {
                    bMediaOpen = true;
                }
                catch (Exception)
                {
                    bMediaOpen = false;

                    thConnThread = null;

                    Norvinia.Diagnostics.Trace.Warn("MediaLoopBack.OpenImpl: socket failed to connect to " + ipAndPort);

                    throw new Exception("MediaLoopBack failed to connect to " + ipAndPort);
                }

                if (IsOpen())
                {
                    isConnThreadDead.Reset();

                    thConnThread = new System.Threading.Thread(new System.Threading.ThreadStart(this.ConnectionThread));
                    thConnThread.Start();
                }
            }
        }

        /// <summary>
        /// Set the receive timeout for read operations in milliseconds
        /// Can be overridden for classes that support timeouts for I/O
        /// </summary>
        /// <param name="timeOutMs">The timeout in milliseconds</param>
        protected override void SetReadingTimeoutImpl(int timeOutMs)
        {
            iPollTimeOutUs = timeOutMs;
        }

        /// <summary>
        /// Set the timeout for write operations in milliseconds
        /// Can be overridden for classes that support timeouts for I/O
        /// </summary>
        /// <param name="timeOutMs">The timeout in milliseconds</param>
        /// <exception cref="System.InvalidOperationException">If the media does not support the operation</exception>
        protected override void SetWritingTimeoutImpl(int timeOutMs)
        {
            throw new InvalidOperationException("Not implemented!");
        }

        /// <summary>
        // Connection thread
        // Polls incoming connections and signals new data
        /// </summary>
        private void ConnectionThread()
        {
            isConnThreadDead.Reset();

            Norvinia.Diagnostics.Trace.Debug("MediaLoopBack.ConnThrd " + this.GetUniqueConnectionId() + " Thread start");

            // Signal client is connected
            MakeDelegateCall(IMediaInterface.eventCode.CONNECTED);
            do
            {
                if (IsEventHandlerHooked)
                {
                    // polling the input side of the queue for data.
                    bDataAvailable = false;
                    if (bDataAvailable)
                    {
                        MakeDelegateCall(IMediaInterface.eventCode.RX_BYTES);
                    }
                }
                else
                    bDataAvailable = false;

                if (!bDataAvailable)
                {
                    // Slow the polling a little to reduce CPU use
                    Thread.Sleep(1);
                }
            } while (bMediaOpen);

            Norvinia.Diagnostics.Trace.Debug("MediaLoopBack.ConnThrd " + this.GetUniqueConnectionId() + " terminating 1/2");

            MakeDelegateCall(IMediaInterface.eventCode.DISCONNECTED);

            Norvinia.Diagnostics.Trace.Debug("MediaLoopBack.ConnThrd " + this.GetUniqueConnectionId() + " terminating 2/2");

            isConnThreadDead.Set();
            thConnThread = null;
        }

        /// <summary>
        /// Is the media open
        /// </summary>
        /// <returns>True if the media is open</returns>
        public override bool IsOpen()
        {
            return bMediaOpen;
        }

        /// <summary>
        /// Write a buffer array to the media
        /// </summary>
        /// <param name="buffer">The byte array to transmit</param>
        /// <param name="offset">The starting offset index to transmit</param>
        /// <param name="count">The number of bytes to write</param>
        protected override void WriteImpl(byte[] buffer, int offset, int count)
        {
            if (IsOpen())
            {
            }
        }             

        /// <summary>
        /// Read a buffer array from the media
        /// </summary>
        /// <param name="buffer">The byte array to receive data</param>
        /// <param name="offset">The starting index offset</param>
        /// <param name="maxcount">The maximum number of bytes that the buffer can hold</param>
        /// <returns>The number of bytes actually read</returns>
        protected override int ReadImpl(byte[] buffer, int offset, int maxcount)
        {
            int count = 0;

            if (IsOpen())
            {
                // fast method if .NET framework can accommodate us straight off
                int bReceived = 0;
                if (bReceived > 1)
                {
                    count = bReceived;
                    if (count > maxcount)
                        count = maxcount;
                    byte[] data = new byte[count];
                    for (int o = 0; o < count; o++)
                    {
                        buffer[offset + o] = data[o];
                    }
                    Norvinia.Diagnostics.Trace.Bytes("MediaLoopBack.ReadImpl ( " + this.GetUniqueConnectionId() + "): Fast method read " + count.ToString() + " bytes");
                    return count;
                }

                int val = 0;
                while (count < maxcount && val >= 0)
                {
                    val = ReadByte();

                    if (val >= 0)
                    {
                        buffer[offset + count] = (byte)val;
                        count++;
                    }

                    if (val == -2)
                    {
                        Norvinia.Diagnostics.Trace.Debug("MediaLoopBack.ReadImpl ( " + this.GetUniqueConnectionId() + "): detected broken connection.");
                        bMediaOpen = false;
                    }
                }
            }
            return count;
        }

        protected int ReadByte()
        {
            int val = -1;

            lock (this.lockObject)
            {
                IsOpen();
            }

            return val;
        }

        /// <summary>
        /// Close the media and connection thread
        /// </summary>
        protected override void CloseImpl()
        {
            if (IsOpen())
            {
                Norvinia.Diagnostics.Trace.Debug("MediaLoopBack.CloseImpl ( " + this.GetUniqueConnectionId() + "): request conn thread close WAIT");

                bool bThreadSpawned = (thConnThread == null) ? false : true;

                bMediaOpen = false;

                if (bThreadSpawned)
                {
                    isConnThreadDead.WaitOne();
                }

                Norvinia.Diagnostics.Trace.Debug("MediaLoopBack.CloseImpl ( " + this.GetUniqueConnectionId() + "): request conn thread close DONE");
            }
        }

        private bool IsConnected(System.Net.Sockets.Socket socket)
        {
            return true;
        }

        /// <summary>
        /// Apply a media and its configuration
        /// </summary>
        /// <param name="mediaName">The media type that this object will become</param>
        /// <param name="parameters">The media's configuration</param>
        protected override void ApplyMediaImpl(string mediaName, Dictionary<string, string> parameters)
        {
        }

        public override bool IsDataToReadAvailable()
        {
            return false;
        }

        public static string GetUniqConnIdFromSettings(Dictionary<string, string> parameters)
        {
            string rv = "loopback:" + Norvinia.Configuration.FlexSettings.GetIntWithDefaultValue(parameters, CfgIdKey, 0).ToString();

            return rv; 
        }
    }
}
