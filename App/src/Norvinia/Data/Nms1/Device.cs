/*
 * Wraps one NetworkConnection to a modem and offers blocking parameter reads and writes by NMS ID,
 * a bulk read, and connection setup that can force the modem into programming mode. A
 * SetUpNMSConnection overload must run first: it builds the media and protocol from the two
 * strings and stores the connection. Each request then carries FromAddress and ToAddress, is
 * posted, waited on with WaitAllDone, and has its response contents inspected. Failures surface as
 * DataException or TimeoutException or, when skipped, as console text or an error string with an
 * empty result.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Data;

using Norvinia.Media;
using Norvinia.Protocol;
using Norvinia.Protocol.Nmsg1v2;
using Norvinia.Protocol.Transaction;

using Norvinia.Conversions;

using Norvinia.Diagnostics;

namespace Norvinia.Data.Nms1
{
    public class Device
    {
        /// <summary>
        /// Set by SetUpNMSConnection or the NetConnection property; every request method
        /// dereferences it, so one of those must run first.
        /// </summary>
        private NetworkConnection _netConnection = null;

        /// <summary>
        /// Protocol string handed to ProtocolFactory.GetProtocol by the overloads that take no
        /// protocol argument; the three-argument SetUpNMSConnection overwrites it.
        /// </summary>
        private string _protocolString = @"norvinia_nmsg1p2:";
        public string ProtocolString
        {
            get { return _protocolString; }
            set { _protocolString = value; }
        }

        /// <summary>
        /// Source and destination addresses put into every request this class builds; both start at
        /// 0 until set through FromAddress and ToAddress.
        /// </summary>
        private NMSAddress _from = 0;
        private NMSAddress _to = 0;
        private string _ackOKTime = "00:00:00.0000";

        public Device()
        {
        }

        public string AckOkTime
        {
            get { return _ackOKTime; }
        }

        public NetworkConnection NetConnection
        {
            get { return _netConnection; }
            set { _netConnection = value; }
        }

        public NMSAddress FromAddress
        {
            get { return _from; }
            set { _from = value; }
        }

        public NMSAddress ToAddress
        {
            get { return _to; }
            set { _to = value; }
        }

        /// <summary>
        /// Conversation with GW via TCP requesting is transfered to 
        /// the modem requests. 
        /// </summary>
        public Response ExecSynchTextTransaction(string requestText)
        {
            // The text is parsed into a TextTransactionItem, the connection translates it into
            // modem transactions, and only the first one is executed; an empty translation list
            // makes the index access throw.
            TransactionItem nmsTrans = null;

            // create request
            TextTransactionItem requestItem = new TextTransactionItem();
            requestItem.FromString(requestText);

            // convert text to modem format
            List<TransactionItem> transList = _netConnection.TranslateTextTransaction(requestItem);
            nmsTrans = transList[0];

            // Blocks until this transaction finishes; the reply is then taken from the
            // transaction's OtherTrnItem and cast to Response.
            _netConnection.ExecJobSynch(nmsTrans);

            transList = null;

            return (Response)nmsTrans.OtherTrnItem;
        }

        // Read data from modem
        /// <summary>
        /// Read certain device parameter. Exception can be raised.
        /// </summary>
        public List<byte> ReadData(UInt16 idLevel, UInt16 idValue)
        {
            // Defaults to throwing on device errors; the console flag only matters when errors are
            // skipped.
            return ReadData(idLevel, idValue, false);
        }

        public List<byte> ReadData(string nmsIDstr, bool skipErrors)
        {
            string errMsg = "";
            // Prints skipped errors to the console and discards the error text, so a caller that
            // skips errors sees only an empty list.
            return ReadDataEx(nmsIDstr, skipErrors, true, out errMsg);
        }


        public List<byte> ReadDataEx(string nmsIDstr, bool skipErrors, bool printToConsole, out string errorMsg)
        {
            UInt16 idLevel, idValue;
            // Splits the dotted ID string into the level and value numbers used by the numeric
            // overload.
            NMSValueID.ConvertNmsStringToId(nmsIDstr, out idLevel, out idValue);
            return ReadDataEx(idLevel, idValue, skipErrors, printToConsole, out errorMsg);
        }


        /// <summary>
        /// Read certain device parameter. Exception can be raised.
        /// </summary>
        public List<byte> ReadData(UInt16 idLevel, UInt16 idValue, bool skipErrors)
        {
            string errMsg = "";
            return ReadDataEx(idLevel, idValue, skipErrors, true, out errMsg);
        }

        /// <summary>
        /// Read certain device parameter. Exception can be raised.
        /// </summary>
        public List<byte> ReadDataEx(UInt16 idLevel, UInt16 idValue, bool skipErrors, 
                                    bool printToConsole, out string errorMsg)
        {
            // Collects the error text on the quiet skip path; it is copied to errorMsg before
            // returning.
            string prtStr = "";
            errorMsg = "";
            List<byte> value = new List<byte>();
            // The response is read only after WaitAllDone returns, since it is filled in as the
            // connection processes the posted job.
            NMSRequest request = new NMSGetValueRequest(_from, _to, new NMSValueID(idLevel, idValue));
            _netConnection.PostJob(request);

            // wait until GW respond on initial request
            _netConnection.WaitAllDone(false);

            NMSResponse response = (NMSResponse)request.GetResponse();
            if (response.Valid)
            {
                // Contents are scanned in order: the first VALUE returns its bytes at once and the
                // first ERROR decides the outcome, so later contents are never looked at.
                foreach (NMSContent cnt in response.Responses)
                {
                    if (cnt.Command.Type == NMSCommand.commandType.VALUE)
                    {
                        NMSCommandValue val = (NMSCommandValue)cnt.Command;
                        value.AddRange(val.ParameterData);
                        return value;
                    }
                    else if (cnt.Command.Type == NMSCommand.commandType.ERROR)
                    {
                        // The message has the form "Error: NMS ID=9.671  Error code=" followed by
                        // the device's error code.
                        string errString = "Error: NMS ID=" + idLevel + "." + idValue + "  Error code=" + ((NMSCommandError)cnt.Command).ErrorCode;
                        // With skipErrors false the message is stored in errorMsg and a
                        // DataException is thrown.
                        if (!skipErrors)
                        {
                            errorMsg = errString;
                            throw new DataException(errString);
                        }
                        else
                        {
                            // Console mode prints and returns the empty list immediately with
                            // errorMsg left empty; quiet mode keeps the text in prtStr and leaves
                            // the loop so it reaches errorMsg below.
                            if (printToConsole)
                            {
                                Console.WriteLine(errString);
                                return value;
                            }
                            else
                            {
                                if (prtStr.Length > 0)
                                {
                                    prtStr += ", ";
                                }
                                prtStr += errString;
                                break;
                            }
                        }
                    }// else error
                }// for
            }// if (response.Valid())
            else
            {
                // An invalid response is reported as a TimeoutException whatever skipErrors says.
                prtStr = "No valid response from the modem!";
                errorMsg = prtStr;
                throw new TimeoutException(prtStr);
            }

            // Reached when the loop ends without a VALUE: the list is empty and errorMsg holds the
            // quiet-mode error text, or stays empty if the response had no VALUE or ERROR
            // contents.
            errorMsg = prtStr;
            return value;
        }

        #region Write

        /// <summary>
        /// Write device parameter. Exception can be raised.
        /// </summary>
        public void WriteData(UInt16 idLevel, UInt16 idValue, byte[] valueData, bool skipErrors)
        {
            // Sends a set-value request carrying the raw bytes; the outgoing frame is traced
            // before waiting for the reply.
            NMSRequest request = new NMSSetValueRequest(_from, _to, new NMSValueID(idLevel, idValue), valueData);
            _netConnection.PostJob(request);

            Trace.WriteLine("Device.WriteData: sending SETVAL " +
                       NMSFrameUtil.toString(request.GetContent()));

            // wait until GW respond on initial request
            _netConnection.WaitAllDone(false);

            NMSResponse response = (NMSResponse)request.GetResponse();
            if (response.Valid)
            {
                // Each non-error content is traced; the first ERROR either throws a DataException
                // or, when skipErrors is true, is printed and ends the loop, so no failure reaches
                // the caller in that case.
                foreach (NMSContent cnt in response.Responses)
                {
                    if (cnt.Command.Type == NMSCommand.commandType.ERROR)
                    {
                        if (!skipErrors)
                            throw new DataException("Error: NMS ID=" + idLevel + "." + idValue + "  Error code=" + ((NMSCommandError)cnt.Command).ErrorCode);
                        else
                            Console.WriteLine("Error: NMS ID=" + idLevel + "." + idValue + "  Error code=" + ((NMSCommandError)cnt.Command).ErrorCode);
                        break;
                    }
                    Trace.WriteLine("Device.WriteData: response " +
                                      NMSFrameUtil.toString(cnt));
                }// for
            }
            else
            {
                // An invalid response always throws, even when skipErrors is true.
                throw new TimeoutException("No response from the modem!");
            }
        }

        /// <summary>
        /// Write device parameter. Exception can be raised.
        /// </summary>
        public void WriteData(string strId, string hexValueData, bool skipErrors)
        {
            UInt16 idLevel, idValue;
            NMSValueID.ConvertNmsStringToId(strId, out idLevel, out idValue);
            // Converts the value text with GetBytesFromHexString and the dotted ID into numbers
            // before delegating to the numeric overload.
            WriteData(idLevel, idValue, TypeConverter.GetBytesFromHexString(hexValueData), skipErrors);
        }

        #endregion Write

        #region Connecting

        public void SetUpNMSConnection(string connString)
        {
            // Uses the stored protocol string and always takes the programming-mode path of the
            // two-string overload.
            SetUpNMSConnection(connString, _protocolString);
        }

        /// <summary>
        /// Set up net connection
        /// </summary>
        public void SetUpNMSConnection(string connString, bool setProgMode)
        {
            // Passes the stored protocol string, which the three-argument overload then stores
            // again.
            SetUpNMSConnection(_protocolString, connString, setProgMode);
        }

        /// <summary>
        /// Set up net connection
        /// </summary>
        public void SetUpNMSConnection(string protocolString, string connString, bool setProgMode)
        {
            // With setProgMode the full programming-mode setup runs; otherwise media and protocol
            // are built and connected without opening the media here, draining its buffer or
            // probing ID 0.3.
            _protocolString = protocolString;
            if (setProgMode)
            {
                SetUpNMSConnection(connString, protocolString);
            }
            else
            {
                IMediaInterface media = MediaFactory.GetMedia(connString);
                IProtocol protocol = ProtocolFactory.GetProtocol(protocolString);

                _netConnection = new NetworkConnection(media, protocol);
                _netConnection.Connect();
            }
        }

        public void SetUpNMSConnection(string connString, string protocolString)
        {
            IMediaInterface media = MediaFactory.GetMedia(connString);
            // The media is opened before the connection exists so stale bytes can be drained
            // before anything reads them.
            media.Open();

            CleanReadBuffer(media); // clean data burst possibly received in CD state

            IProtocol protocol = ProtocolFactory.GetProtocol(protocolString);

            _netConnection = new NetworkConnection(media, protocol);
            // A failed connect closes the media and throws with the connection string in the
            // message.
            bool ops = _netConnection.Connect();
            if (!ops)
            {
                media.Close();
                throw new Exception("Can't connect media " + connString);
            }
            // Probing ID 0.3 tells whether the modem already answers NMS requests; if it does, the
            // current connection is kept as is.
            bool progModeSet = CheckProgrammingMode();
            if (!progModeSet)
            {
                // The connection is stopped and a fresh media object obtained from the factory so
                // the serial-line commands go out on it rather than through the stopped
                // connection.
                CloseNMSConnection();
                // try to communicate with the media
                media = MediaFactory.GetMedia(connString);
                // try to set media in progr. mode
                progModeSet = SetProgrammingMode(media);
                if (!progModeSet)
                {
                    // If the first SL%P=1 attempt gets no '>' prompt, three 0x2B bytes are sent
                    // and the command retried once; a second failure closes the media and throws.
                    ActivateSLCommands(media);
                    progModeSet = SetProgrammingMode(media);
                    if (!progModeSet)
                    {
                        media.Close();
                        throw new Exception("Programming mode can't be set to " + connString);
                    }
                }
                // and reset the connection for communication with modem
                if (progModeSet)
                {
                    // The protocol object created earlier is reused with the new media for the
                    // rebuilt connection.
                    _netConnection = new NetworkConnection(media, protocol);
                    _netConnection.Connect();
                }
            }
        }

        /// <summary>
        /// Close netowork connection and 
        /// </summary>
        public void CloseNMSConnection()
        {
            // Does nothing when no connection exists; the field keeps its reference after
            // StopWorking.
            if (_netConnection != null)
            {
                _netConnection.StopWorking();
            }
        }

        public bool CheckProgrammingMode()
        {
            // True only when reading ID 0.3 yields at least one byte; a missing connection or any
            // exception, device errors and timeouts included, gives false.
            bool isSet = false;
            if (_netConnection != null)
            {
                try
                {
                    List<byte> data = ReadData("0.3", false);
                    if (data.Count > 0)
                        isSet = true;
                }
                catch (Exception)
                {
                    isSet = false;
                }
            }
            return isSet;
        }

        private void CleanReadBuffer(IMediaInterface media)
        {
            // Bytes arriving within about 10 ms of each other are read and thrown away; the loop
            // ends once a 10 ms pause passes with nothing pending.
            System.Threading.Thread.Sleep(10);
            while (media.IsDataToReadAvailable())
            {
                List<byte> data = new List<byte>();
                media.ReadList(data);
                Trace.WriteLine("Device:  Clean buffer: " + data.Count + " bytes read");
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Tries to switch modem into the programming mode through its serial
        /// line. 
        /// return true if succeeded
        /// </summary>
        public static bool SetProgrammingMode(IMediaInterface media)
        {
            // A null media gives false; a closed one is opened first.
            if (media == null)
                return false;

            if (!media.IsOpen())
                media.Open();

            byte[] start_str = TypeConverter.StrToByteArray("SL%P=1\r");
            // Writes as many bytes as the command string has characters.
            media.Write(start_str, 0, "SL%P=1\r".Length);

            // The 3000 ms timeout is measured from the last read that returned bytes, so ongoing
            // traffic keeps extending the wait; the start time counts as the first reception.
            DateTime TimeReceived = DateTime.Now;

            int BytesToRead = 0;  // number of bytes we have in obuffer
            bool DataReceived = false;
            byte[] sbuffer = new byte[255];

            do
            {
                // poll data from the media
                if (media.IsDataToReadAvailable())
                {
                    BytesToRead = media.Read(sbuffer, 0, sbuffer.Length);
                    if (BytesToRead > 0)
                    {
                        TimeReceived = DateTime.Now;
                        // Only the last byte of each read is compared with '>', so a chunk such as
                        // "OK\r\n>" succeeds while a '>' followed by more bytes in the same read
                        // does not.
                        if (sbuffer[BytesToRead - 1] == '>')
                        {
                            DataReceived = true;
                        }
                    }
                }
                else
                {
                    // Sleeps 1 ms between polls when nothing is pending.
                    System.Threading.Thread.Sleep(1);
                }
                if (DataReceived)
                    break;
                DateTime now = DateTime.Now;
                TimeSpan timeSpent = now.Subtract(TimeReceived);
                if (timeSpent.TotalMilliseconds >= 3000)
                    break;
            } while (true);

            return DataReceived;
        }

        public static void ActivateSLCommands(IMediaInterface media)
        {
            if (!media.IsOpen())
                media.Open();
            // Sends the byte 0x2B three times, one byte per write, with a 15 ms pause after each;
            // nothing is read back.
            for (int i = 0; i < 3; i++)
            { 
                 byte[] start_str;
                    start_str = new byte[1] { 0x2B };
                    media.Write(start_str, 0, 1);
                System.Threading.Thread.Sleep(15);
            }
        }

        #endregion Connecting

        // Get data
        // Next four corresponds to the commands GET_LOGIC_BOARD_NAME and FW_VERSION accordingly
        public List<byte> GetLogicBoardNameAsList()
        {
            // Reads ID 9.671 with errors thrown rather than skipped; GetLogicBoardName returns the
            // same bytes converted with BytesToString.
            List<byte> name = ReadData(9, 671);
            return name;
        }

        public string GetLogicBoardName()
        {
            List<byte> name = ReadData(9, 671);
            return TypeConverter.BytesToString(name.ToArray());
        }

        public string GetFwVersion()
        {
            // Firmware version is read from ID 1.650, with errors thrown; GetFwVersionAsList
            // returns the raw bytes.
            List<byte> name = ReadData(1, 650);
            return TypeConverter.BytesToString(name.ToArray());
        }

        public List<byte> GetFwVersionAsList()
        {
            List<byte> name = ReadData(1, 650);
            return name;
        }
        
        // This methods don't call the modem their's are intended only 
        // for completeness of the modem communication interface
        
        public string GetLogicBoardNameID()
        {
            // These return the dotted forms of the IDs read above, matching the level and value
            // pairs passed to ReadData.
            return "9.671";
        }

        public string GetFwVersionID()
        {
            return "1.650";
        }

        #region Get all data

        public Dictionary<string, List<byte>> GetAllData()
        {
            Dictionary<string, List<byte>> DataFromModem = new Dictionary<string, List<byte>>();
                // One get-all request returns many contents; only VALUE contents are kept, keyed
                // by their dotted ID, and all others are skipped.
                NMSRequest request = new NMSGetAllValuesRequest(_from, _to);
                _netConnection.PostJob(request);

                _netConnection.WaitAllDone(false);

                NMSResponse response = (NMSResponse)request.GetResponse();

                foreach (NMSContent cnt in response.Responses)
                {
                    if (cnt.Command.Type == NMSCommand.commandType.VALUE)
                    {
                        NMSCommandValue val = (NMSCommandValue)cnt.Command;
                        string ValueID = val.ValueID.ToDottedString();
                        List<byte> ParameterData = new List<byte>(val.ParameterData);
                        // Dictionary.Add throws ArgumentException if the same dotted ID appears
                        // twice in one response.
                        DataFromModem.Add(ValueID, ParameterData);
                    }
                }// for
            return DataFromModem;
        }
        #endregion Get all data
    }
}
