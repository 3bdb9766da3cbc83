/*
 * Drives one device through a single ErrorReport held in _netConnection, which a connect method
 * must set first. Reads and writes send a ReadRequest or WriteRequest addressed from _from to _to
 * and wait for the response with one delayed retry; failed responses and ERROR replies become
 * exceptions or text. Connecting runs through ConnectWithRetry, which opens the transport with
 * bounded retries, discards stale input, connects and checks readiness with a read, and otherwise
 * falls back to a text handshake and an escape sequence. Probe tries two baud rates, then sends a
 * query and waits for a reply that carries the device name.
 */
using App.Messages;
using App.Messages.Requests;
using App.Resources;
using Messaging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CommandArguments
{
    public class Device
    {
        #region Member Variable

        private ErrorReport _netConnection;
        /// <summary>
        /// Protocol used by ConnectDefault, Reconnect and ConnectTransport; Configure overwrites
        /// it.
        /// </summary>
        private string _protocolString = "#3";
        /// <summary>
        /// Source and target addresses stamped on every read, write and read-all request; both
        /// start at 0.
        /// </summary>
        private Messaging.Address _from = (Messaging.Address)(ushort)0;
        private Messaging.Address _to = (Messaging.Address)(ushort)0;
        private string _ackOKTime = StringTable.GetString1120();

        #endregion

        #region Public

        public Device()
        {
        }

        public string AckOkTime
        {
            get { return _ackOKTime; }
        }

        public string ProtocolString
        {
            get { return _protocolString; }
            set { _protocolString = value; }
        }

        public ErrorReport Connection
        {
            get { return _netConnection; }
            set { _netConnection = value; }
        }

        public Messaging.Address From
        {
            set { _from = value; }
            get { return _from; }
        }

        public Messaging.Address To
        {
            set { _to = value; }
            get { return _to; }
        }

        /// <summary>
        /// Builds packets from the command text and executes only the first one, returning its
        /// result cast to TransactionCallback.
        /// </summary>
        public TransactionCallback SendCommand(string command)
        {
            Packet packet = null;
            NamedQuery query = new NamedQuery();
            query.SetQuery(command);
            packet = _netConnection.BuildPackets(query)[0];
            _netConnection.Execute(packet);
            return (TransactionCallback)packet.GetResult();
        }

        public List<byte> ReadRegion(ushort id, ushort index)
        {
            return ReadRegionChecked(id, index, false);
        }

        /// <summary>
        /// Parses the address text and reads it with error printing on, discarding the error text.
        /// </summary>
        public List<byte> ReadAddress(string address, bool ignoreErrors)
        {
            string errorText = "";
            return ReadAddressChecked(address, ignoreErrors, true, out errorText);
        }

        public List<byte> ReadAddressChecked(string address, bool ignoreErrors, bool printErrors, out string errorText)
        {
            ushort id, index;
            // Address.Parse splits the text into the id and index used for the region read.
            Address.Parse(address, out id, out index);
            return ReadRegionWithError(id, index, ignoreErrors, printErrors, out errorText);
        }

        /// <summary>
        /// Prints error replies to the console instead of collecting them, and discards any error
        /// text.
        /// </summary>
        public List<byte> ReadRegionChecked(ushort id, ushort index, bool ignoreErrors)
        {
            string errorText = "";
            return ReadRegionWithError(id, index, ignoreErrors, true, out errorText);
        }

        /// <summary>
        /// Reads one region and returns the bytes of the first VALUE reply, or an empty list. A
        /// missing or failed response always throws. The first ERROR reply throws DataException
        /// unless ignoreErrors is set; otherwise it is printed when printErrors is set, or else
        /// returned in errorText.
        /// </summary>
        public List<byte> ReadRegionWithError(ushort id, ushort index, bool ignoreErrors, bool printErrors, out string errorText)
        {
            string error = "";
            errorText = "";
            List<byte> data = new List<byte>();
            ReadRequest request = new ReadRequest(_from, _to, new Address(id, index));
            _netConnection.SendRequest(request);
            // RunListenOn(false) comes after sending and before waiting, the same order
            // WriteRegion and ReadAllValues use.
            _netConnection.RunListenOn(false);
            Thread.Sleep(100);

            Response response = (Response)request.waitResponse();
            // A null result gets one more wait after a 3 s pause, so a slow device has about 3.1 s
            // plus two wait periods before the read fails.
            if (response == null)
            {
                Logger.Debug(StringTable.GetString1121());
                Thread.Sleep(3000);
                response = (Response)request.waitResponse();
            }

            if (response == null || !((TransactionCallback)response).IsOK())
            {
                if (response != null)
                {
                    error = response.OptErrorText.Length > 0 ? response.OptErrorText : StringTable.GetString1124();
                }
                else
                {
                    error = StringTable.GetString1125();
                }
                errorText = error;
                // Error text containing StringTable.CachedString815 is raised as IOException,
                // which IsDeviceReady passes on; any other failure becomes TimeoutException.
                if (error.IndexOf(StringTable.CachedString815()) > 0)
                {
                    throw new IOException(error);
                }
                throw new TimeoutException(error);
            }

            // Only the first VALUE or ERROR reply is used, because each branch breaks out of the
            // loop; other reply kinds are skipped.
            foreach (Reply reply in response.Items)
            {
                Messaging.Message message = reply.GetMessage();
                if (message.Command == Messaging.Message.CommandType.VALUE)
                {
                    data.AddRange(((ValueMessage)message).CommandName);
                    break;
                }
                if (message.Command == Messaging.Message.CommandType.ERROR)
                {
                    string text = StringTable.GetString1122() + id.ToString() + StringTable.GetString213() + index.ToString()
                        + StringTable.GetString1123() + ((ErrorMessage)message).CommandName.ToString();
                    if (!ignoreErrors)
                    {
                        errorText = text;
                        throw new DataException(text);
                    }
                    // With printErrors the message goes to the console and errorText stays empty;
                    // without it the message is kept for errorText.
                    if (printErrors)
                    {
                        Console.WriteLine(text);
                        break;
                    }
                    if (error.Length > 0)
                    {
                        error += StringTable.GetString105();
                    }
                    error += text;
                    break;
                }
            }
            errorText = error;
            return data;
        }

        /// <summary>
        /// Writes data to one region with the same send, listen, wait and 3 s retry sequence as
        /// reads. A missing or failed response throws TimeoutException. The first ERROR reply
        /// throws DataException, or with ignoreErrors is printed and ends the method; other replies
        /// are only logged.
        /// </summary>
        public void WriteRegion(ushort id, ushort index, byte[] data, bool ignoreErrors)
        {
            WriteRequest request = new WriteRequest(_from, _to, new Address(id, index), data);
            _netConnection.SendRequest(request);
            Logger.Info(StringTable.GetString1126() + FrameUtils.Format(request.GetBytes()));
            _netConnection.RunListenOn(false);
            Thread.Sleep(100);

            Response response = (Response)request.waitResponse();
            if (response == null)
            {
                Logger.Warn(StringTable.GetString1121());
                Thread.Sleep(3000);
                response = (Response)request.waitResponse();
            }
            if (response == null || !((TransactionCallback)response).IsOK())
            {
                throw new TimeoutException(StringTable.GetString1125());
            }

            foreach (Reply reply in response.Items)
            {
                if (reply.GetMessage().Command == Messaging.Message.CommandType.ERROR)
                {
                    string text = StringTable.GetString1122() + id.ToString() + StringTable.GetString213() + index.ToString()
                        + StringTable.GetString1123() + ((ErrorMessage)reply.GetMessage()).CommandName.ToString();
                    if (!ignoreErrors)
                    {
                        throw new DataException(text);
                    }
                    Console.WriteLine(text);
                    return;
                }
                Logger.Debug(StringTable.GetString1127() + FrameUtils.Format(reply));
            }
        }

        public void WriteAddress(string address, string value, bool ignoreErrors)
        {
            ushort id, index;
            Address.Parse(address, out id, out index);
            // The value is hex text, turned into bytes by BinaryCodec.HexToBytes before the write.
            WriteRegion(id, index, BinaryCodec.HexToBytes(value), ignoreErrors);
        }

        public void ConnectDefault(string connectionString)
        {
            ConnectPort(connectionString, _protocolString);
        }

        /// <summary>
        /// Reconnects with the protocol already stored, through the retrying path when retry is
        /// true.
        /// </summary>
        public void Reconnect(string connectionString, bool retry)
        {
            Configure(_protocolString, connectionString, retry);
        }

        public void Configure(string protocol, string connectionString, bool retry)
        {
            _protocolString = protocol;
            // Only the retry path checks readiness and recovers with handshakes; the direct path
            // ignores the result of Connect.
            if (retry)
            {
                ConnectPort(connectionString, protocol);
                return;
            }
            ConnectionBase connection = ConnectionFactory.CreateConnection(connectionString);
            LinkSettings settings = ProtocolParser.CreateProtocol(protocol);
            _netConnection = new ErrorReport(connection, settings);
            _netConnection.Connect();
        }

        /// <summary>
        /// Calls Open until it succeeds, maxAttempts is used up or timeoutMs has passed, returning
        /// (true, "") on success or (false, last exception message). The delay runs only when
        /// another attempt is allowed, so with 3500, 950 and 3 the attempts start near 0, 950 and
        /// 1900 ms plus open time. A non-positive timeout or attempt count skips the loop and
        /// returns (false, "").
        /// </summary>
        public Tuple<bool, string> TryOpenWithRetries(ConnectionBase connection, int timeoutMs, int delayMs, int maxAttempts)
        {
            DateTime start = DateTime.Now;
            TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMs);
            string lastError = "";
            int attempt = 0;

            while (DateTime.Now - start < timeout && attempt < maxAttempts)
            {
                try
                {
                    attempt++;
                    Logger.Trace(StringTable.GetString1128() + attempt.ToString() + StringTable.GetString1129() + connection.GetHost());
                    connection.Open();
                    return new Tuple<bool, string>(true, "");
                }
                catch (Exception ex)
                {
                    Logger.Trace(StringTable.GetString1130() + ex.Message);
                    lastError = ex.Message;
                }

                if (attempt < maxAttempts)
                {
                    Task.Delay(delayMs).Wait();
                    Logger.Trace(StringTable.GetString1131() + connection.GetHost());
                }
            }
            return new Tuple<bool, string>(false, lastError);
        }

        /// <summary>
        /// Builds the transport and link settings from text, then connects through ConnectWithRetry
        /// without keeping the transport open on failure.
        /// </summary>
        public void ConnectPort(string connectionString, string protocol)
        {
            ConnectionBase connection = ConnectionFactory.CreateConnection(connectionString);
            LinkSettings settings = ProtocolParser.CreateProtocol(protocol);
            ConnectWithRetry(connection, settings, false);
        }

        /// <summary>
        /// Uses a transport supplied by the caller, with the stored protocol.
        /// </summary>
        public void ConnectTransport(ConnectionBase connection, bool keepOpen)
        {
            LinkSettings settings = ProtocolParser.CreateProtocol(_protocolString);
            ConnectWithRetry(connection, settings, keepOpen);
        }

        /// <summary>
        /// Ends with _netConnection connected and the device answering reads, or throws. With
        /// keepOpen the transport is never closed here, so the caller still has it after a failure.
        /// </summary>
        public void ConnectWithRetry(ConnectionBase connection, LinkSettings settings, bool keepOpen)
        {
            if (!connection.IsOpen())
            {
                Tuple<bool, string> opened = TryOpenWithRetries(connection, 3500, 950, 3);
                if (!opened.Item1)
                {
                    // Surfaces the last open error as a plain Exception.
                    throw new Exception(opened.Item2);
                }
            }

            // Stale bytes are discarded before the protocol starts, so they are not read as a
            // reply.
            DrainInput(connection);
            _netConnection = new ErrorReport(connection, settings);
            if (!_netConnection.Connect())
            {
                if (!keepOpen)
                {
                    connection.Close2();
                }
                throw new Exception(StringTable.GetString1132() + connection.GetConnectionString());
            }

            // A successful read means no handshake is needed.
            bool ready = IsDeviceReady();
            if (ready)
            {
                return;
            }

            // With keepOpen the transport is detached from the ErrorReport before Disconnect, the
            // same pattern Close(true) uses.
            if (keepOpen)
            {
                _netConnection.SetConnection(null, false);
            }
            Disconnect();
            Thread.Sleep(500);

            // The handshake is retried once after SendEscape (3 × 300 ms) and a 1 s pause; a
            // second failure throws TimeoutException.
            ready = Handshake(connection);
            if (!ready)
            {
                SendEscape(connection, 300);
                Thread.Sleep(1000);
                ready = Handshake(connection);
                if (!ready)
                {
                    if (!keepOpen)
                    {
                        connection.Close2();
                    }
                    throw new TimeoutException(StringTable.GetString1133() + connection.GetConnectionString());
                }
            }

            if (ready)
            {
                // A new ErrorReport is built because the previous one was disconnected above; the
                // result of Connect is not checked here.
                _netConnection = new ErrorReport(connection, settings);
                _netConnection.Connect();
            }
        }

        /// <summary>
        /// Probes a transport created from the connection string and closes it afterwards, since
        /// keepOpen is false.
        /// </summary>
        public bool TryProbe(string connectionString, out string error, out string deviceName, out int baudRate)
        {
            ConnectionBase connection = ConnectionFactory.CreateConnection(connectionString);
            return Probe(connection, false, out error, out deviceName, out baudRate);
        }

        /// <summary>
        /// Finds the baud rate that answers the handshake, 38400 first and then 115200, and reports
        /// it in baudRate; then sends a fixed query and collects the reply for up to 4 s. Returns
        /// true only when a reply with the expected header and a complete name arrives; a header
        /// starting with the other string-table prefix fails at once.
        /// </summary>
        public bool Probe(ConnectionBase connection, bool keepOpen, out string error, out string deviceName, out int baudRate)
        {
            error = "";
            deviceName = "";
            baudRate = 38400;

            // The baud rate is written into the connection string and the transport re-reads it;
            // ReplaceBaudRate throws if its pattern does not match.
            connection.ParseConnectionString(ReplaceBaudRate(connection.GetConnectionString(), baudRate));
            if (!Handshake(connection))
            {
                baudRate = 115200;
                connection.ParseConnectionString(ReplaceBaudRate(connection.GetConnectionString(), baudRate));
                if (!Handshake(connection))
                {
                    error = StringTable.GetString1134();
                    if (!keepOpen)
                    {
                        connection.Close2();
                    }
                    return false;
                }
            }

            byte[] query = BinaryCodec.HexToBytes(StringTable.GetString1135());
            if (!connection.IsOpen())
            {
                connection.Open();
            }
            // Leftover handshake text is drained so it does not come before the reply in the
            // buffer.
            DrainInput(connection);
            connection.WriteTraced(query, 0, query.Length);

            DateTime start = DateTime.Now;
            int received = 0;
            int offset = 0;
            bool found = false;
            byte[] buffer = new byte[255];

            do
            {
                if (connection.HasData())
                {
                    int count = connection.ReadTraced(buffer, offset, buffer.Length - offset);
                    received += count;
                    offset += count;
                    // Checks wait for 34 bytes; earlier reads only accumulate.
                    if (received >= 34)
                    {
                        string header = BinaryCodec.BytesToHex(buffer, 16, StringTable.GetString1136(), true);
                        if (header == StringTable.GetString1137())
                        {
                            // Byte 28 holds the name length plus 2, and the reply counts as
                            // complete when exactly 33 + nameLength bytes have arrived; for
                            // example buffer[28] = 10 gives an 8-character name at offsets 31–38
                            // of a 41-byte reply.
                            int nameLength = buffer[28] - 2;
                            if (received == 33 + nameLength)
                            {
                                deviceName = BinaryCodec.BytesToText(buffer, 31, nameLength);
                                found = true;
                            }
                        }
                        else if (header.StartsWith(StringTable.GetString1138()))
                        {
                            error = StringTable.GetString1139();
                            if (!keepOpen)
                            {
                                connection.Close2();
                            }
                            return false;
                        }
                    }
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
            while (!found && (DateTime.Now - start).TotalMilliseconds < 4000);

            // On timeout, found stays false and deviceName stays empty.
            if (!keepOpen)
            {
                connection.Close2();
            }
            return found;
        }

        /// <summary>
        /// Rewrites the baud part of a connection string using a pattern and prefix from the string
        /// table; a string the pattern does not match raises ArgumentException.
        /// </summary>
        private string ReplaceBaudRate(string connectionString, int baudRate)
        {
            Regex regex = new Regex(StringTable.GetString1140());
            if (regex.Match(connectionString).Success)
            {
                return regex.Replace(connectionString, StringTable.GetString1141() + baudRate.ToString());
            }
            throw new ArgumentException(StringTable.GetString1142());
        }

        public void Disconnect()
        {
            Close(false);
        }

        /// <summary>
        /// Disconnects the current ErrorReport, if there is one; keepConnection first detaches the
        /// transport through SetConnection(null, false).
        /// </summary>
        public void Close(bool keepConnection)
        {
            if (_netConnection != null)
            {
                if (keepConnection)
                {
                    _netConnection.SetConnection(null, false);
                }
                _netConnection.Disconnect();
            }
        }

        /// <summary>
        /// Treats the device as ready when reading a fixed address returns at least one byte.
        /// IOException, raised for errors containing the marker text, is rethrown as a plain
        /// Exception with the same message, so it aborts the connect; every other failure, and an
        /// empty read, gives false.
        /// </summary>
        public bool IsDeviceReady()
        {
            bool ready = false;
            if (_netConnection != null)
            {
                try
                {
                    if (ReadAddress(StringTable.GetString1143(), false).Count > 0)
                    {
                        ready = true;
                    }
                }
                catch (IOException ex)
                {
                    throw new Exception(ex.Message);
                }
                catch (Exception)
                {
                    ready = false;
                }
            }
            return ready;
        }

        /// <summary>
        /// Reads and discards whatever the transport has buffered, logging each chunk's size, with
        /// 10 ms pauses so bytes still arriving are caught.
        /// </summary>
        private void DrainInput(ConnectionBase connection)
        {
            Thread.Sleep(10);
            while (connection.HasData())
            {
                List<byte> data = new List<byte>();
                connection.ReceiveInto(data);
                Logger.Debug(StringTable.GetString1144() + data.Count.ToString() + StringTable.GetString1145());
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Opens the transport if needed, writes a fixed text and collects the text replies for up
        /// to 3 s, sleeping 100 ms whenever nothing is waiting. It succeeds when either of two
        /// reply markers appears anywhere in the accumulated text, so a marker split across reads
        /// still matches; a null transport gives false.
        /// </summary>
        public bool Handshake(ConnectionBase connection)
        {
            if (connection == null)
            {
                return false;
            }
            if (!connection.IsOpen())
            {
                connection.Open();
            }
            connection.WriteTraced(BinaryCodec.AsciiToBytes(StringTable.GetString1146()), 0, StringTable.GetString1146().Length);

            DateTime start = DateTime.Now;
            bool ok = false;
            string received = "";
            byte[] buffer = new byte[255];

            do
            {
                if (connection.HasData())
                {
                    int count = connection.ReadTraced(buffer, 0, buffer.Length);
                    if (count > 0)
                    {
                        string text = BinaryCodec.BytesToText(buffer, 0, count);
                        received += text;
                        Logger.Debug(StringTable.GetString1147() + text);
                        if (received.IndexOf(StringTable.GetString1148()) >= 0 || received.IndexOf(StringTable.GetString1149()) >= 0)
                        {
                            ok = true;
                        }
                    }
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
            while (!ok && (DateTime.Now - start).TotalMilliseconds < 3000);

            Logger.Debug(StringTable.GetString1150() + (DateTime.Now - start).TotalMilliseconds.ToString());
            return ok;
        }

        /// <summary>
        /// Writes the single byte 0x2B three times, waiting delay ms after each, so a delay of 300
        /// takes about 900 ms.
        /// </summary>
        public void SendEscape(ConnectionBase connection, int delay)
        {
            if (!connection.IsOpen())
            {
                connection.Open();
            }
            for (int i = 0; i < 3; i++)
            {
                byte[] escape = new byte[] { 0x2B };
                connection.WriteTraced(escape, 0, 1);
                Thread.Sleep(delay);
            }
        }

        /// <summary>
        /// Reads the region at id 9, index 671 as raw bytes; ReadBoardInfoText decodes the same
        /// region as ASCII.
        /// </summary>
        public List<byte> ReadBoardInfo()
        {
            return ReadRegion(9, 671);
        }

        public string ReadBoardInfoText()
        {
            return BinaryCodec.BytesToAscii(ReadRegion(9, 671).ToArray());
        }

        /// <summary>
        /// Falls back to the board info text when the version read throws for any reason, including
        /// a timeout.
        /// </summary>
        public string ReadVersionText()
        {
            try
            {
                return BinaryCodec.BytesToAscii(ReadAddress(StringTable.GetString1151(), false).ToArray());
            }
            catch (Exception)
            {
                return ReadBoardInfoText();
            }
        }

        /// <summary>
        /// Status comes from region id 1, index 650; ReadStatus returns the same bytes undecoded.
        /// </summary>
        public string ReadStatusText()
        {
            return BinaryCodec.BytesToAscii(ReadRegion(1, 650).ToArray());
        }

        public List<byte> ReadStatus()
        {
            return ReadRegion(1, 650);
        }

        public string GetModel()
        {
            return StringTable.GetString1152();
        }

        public string GetFirmware()
        {
            return StringTable.StringAt621();
        }

        /// <summary>
        /// Requests every value at once and maps each VALUE reply's command name to its bytes.
        /// There is no retry wait: a null response throws TimeoutException at once, and a repeated
        /// name makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, List<byte>> ReadAllValues()
        {
            Dictionary<string, List<byte>> values = new Dictionary<string, List<byte>>();
            ReadAllRequest request = new ReadAllRequest(_from, _to);
            _netConnection.SendRequest(request);
            _netConnection.RunListenOn(false);

            Response response = (Response)request.waitResponse();
            if (response == null)
            {
                throw new TimeoutException(StringTable.GetString1125());
            }
            foreach (Reply reply in response.Items)
            {
                if (reply.GetMessage().Command == Messaging.Message.CommandType.VALUE)
                {
                    ValueMessage value = (ValueMessage)reply.GetMessage();
                    values.Add(value.Command.GetName(), new List<byte>(value.CommandName));
                }
            }
            return values;
        }

        #endregion
    }
}
