/*
 * Runs item-list commands against one address. Each command is encoded as a Field payload whose
 * first byte is a CommandCode and sent as a WriteRequest. WaitResponse clears the shared lists,
 * sends, waits once and sorts the replies into _valList and _errList, which the calling method
 * then reads. The state is static, so one call's results last only until the next request replaces
 * them. ParseItems turns a returned Row into a typed element chosen by the address name.
 */
using App.Messages;
using App.Messages.Requests;
using App.Pipes;
using App.Resources;
using Messaging;
using System;
using System.Collections.Generic;

namespace CommandArguments
{
    public static class ResponseHandler
    {
        #region Member Variable

        /// <summary>
        /// Non-empty VALUE and all ERROR messages of the last response; both are cleared at the
        /// start of every request.
        /// </summary>
        private static List<ValueMessage> _valList = new List<ValueMessage>();
        private static List<ErrorMessage> _errList = new List<ErrorMessage>();
        private static Response _lastResponse = null;

        #endregion

        /// <summary>
        /// Sent as the first payload byte; the numbers, not the names, reach the device.
        /// </summary>
        public enum CommandCode
        {
            ACMD_GetMaxSize = 0,
            ACMD_GetItemCount = 1,
            ACMD_AddNewItem = 2,
            ACMD_GetItem = 3,
            ACMD_InsertItem = 4,
            ACMD_DeleteItem = 5,
            ACMD_DeleteAllItems = 6,
            ACMD_SetItem = 7,
            ACMD_GetAllItems = 11,
            ACMD_SetAllItems = 12
        };

        #region Public

        /// <summary>
        /// Splits _lastResponse replies by kind, logging and dropping empty VALUE messages so
        /// HasValues and _valList[0] refer only to replies with data; other kinds are ignored.
        /// </summary>
        private static void _WaitResponseDataProcess()
        {
            foreach (Reply _item in _lastResponse.Items)
            {
                if (_item.GetMessage().Command == Messaging.Message.CommandType.VALUE)
                {
                    ValueMessage itemValue = (ValueMessage)_item.GetMessage();
                    if (itemValue.CommandName.Count == 0)
                    {
                        Logger.Debug("Warning : Got zero return value.");
                        continue;
                    }
                    _valList.Add(itemValue);
                }
                else if (_item.GetMessage().Command == Messaging.Message.CommandType.ERROR)
                {
                    _errList.Add((ErrorMessage)_item.GetMessage());
                }
            }
        }

        public static Response LastResponse
        {
            get { return _lastResponse; }
        }

        public static bool HasValues
        {
            get { return _valList.Count > 0; }
        }

        public static bool HasErrors
        {
            get { return _errList.Count > 0; }
        }

        /// <summary>
        /// Gives the timeout description when the response failed or had no replies; otherwise each
        /// error's text is followed by ";", so errors A and B give "A;B;" and no errors give an
        /// empty string.
        /// </summary>
        public static string ErrorText()
        {
            string result = string.Empty;
            if (((TransactionCallback)_lastResponse).IsOK() == false || _lastResponse.Items.Count == 0)
            {
                result = _lastResponse.GetTimeoutDescription();
            }
            else
            {
                foreach (ErrorMessage err in _errList)
                {
                    result = result + err.ToString() + ";";
                }
            }
            return result;
        }

        /// <summary>
        /// Waits once, with no retry; clearing before sending keeps a previous call's values from
        /// leaking into this result.
        /// </summary>
        private static Response WaitResponse(App.Messages.Requests.Message request, ErrorReport netConnection)
        {
            _valList.Clear();
            _errList.Clear();
            netConnection.SendRequest(request);
            netConnection.RunListenOn(false);
            _lastResponse = (Response)request.waitResponse();
            _WaitResponseDataProcess();
            return _lastResponse;
        }

        /// <summary>
        /// Sends any Field payload as a write to the list address and returns the response; every
        /// command here, reads included, goes through this write.
        /// </summary>
        private static Response CMD_Get_Item(Field command, ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index)
        {
            WriteRequest req = new WriteRequest(from, to, index, command.GetSendData());
            return WaitResponse(req, netConnection);
        }

        /// <summary>
        /// Appends a row: the payload is ACMD_AddNewItem, then the row bytes, with no index.
        /// </summary>
        public static void WriteRecord(ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index, Row row)
        {
            CMD_Get_Item(new CompactRowItem((byte)CommandCode.ACMD_AddNewItem, row), netConnection, from, to, index);
        }

        /// <summary>
        /// The payload is ACMD_InsertItem, then the 16-bit index taken from row.index, then the row
        /// bytes.
        /// </summary>
        public static void WriteIndexedRecord(ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index, ushort position, Row row)
        {
            CMD_Get_Item(new IndexedRowItem((byte)CommandCode.ACMD_InsertItem, row), netConnection, from, to, index);
        }

        public static void WriteIndexedId(ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index, ushort position)
        {
            // Three-byte payload: ACMD_DeleteItem, then the position.
            CMD_Get_Item(new IdIndexItem((byte)CommandCode.ACMD_DeleteItem, position), netConnection, from, to, index);
        }

        /// <summary>
        /// Sends ACMD_DeleteItem for position, then ACMD_SetItem with the row; the second request
        /// clears the lists, so only its results remain afterwards.
        /// </summary>
        public static void WriteThenRecord(ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index, ushort position, Row row)
        {
            WriteIndexedId(netConnection, from, to, index, position);
            CMD_Get_Item(new IndexedRowItem((byte)CommandCode.ACMD_SetItem, row), netConnection, from, to, index);
        }

        /// <summary>
        /// Picks one element type by comparing the address name with names from the string table
        /// and parses the whole row from offset 0; an unknown name gives an empty list, and a match
        /// gives exactly one element.
        /// </summary>
        public static List<Element> ParseItems(Row row, Address index)
        {
            List<Element> items = new List<Element>();
            string name = index.GetName();

            if (name == StringTable.GetString1154())
            {
                items.Add(new GenericItem(row.GetSendData(), 0));
            }
            else if (name == StringTable.GetString1155())
            {
                items.Add(new NetworkInterfaceItem(row.GetSendData(), 0));
            }
            else if (name == StringTable.GetString1156())
            {
                items.Add(new NetworkAddressItem(row.GetSendData(), 0));
            }
            else if (name == StringTable.GetString1157())
            {
                items.Add(new RawTextItem(row.GetSendData(), 0));
            }
            else if (name == StringTable.GetString1158() || name == StringTable.GetString1159())
            {
                items.Add(new MacFlagItem(row.GetSendData(), 0));
            }
            else if (name == StringTable.GetString1160() || name == StringTable.GetString1161() || name == StringTable.GetString1162())
            {
                items.Add(new ModulationItem(row.GetSendData(), 0));
            }
            return items;
        }

        /// <summary>
        /// Reads the address directly and returns the first two value bytes as a 16-bit number, or
        /// 0.
        /// </summary>
        public static UInt16 ReadValue(ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index)
        {
            return GetMaxri16Size(WaitResponse(new ReadRequest(from, to, index), netConnection));
        }

        /// <summary>
        /// Sends ACMD_GetItem with ui16MaxSize as the index and returns a Row of the first value
        /// reply's bytes; with no value reply it returns a Row built from ui16MaxSize.
        /// </summary>
        public static Row ReadSetting(ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index, UInt16 ui16MaxSize)
        {
            CMD_Get_Item(new IdIndexItem((byte)CommandCode.ACMD_GetItem, ui16MaxSize), netConnection, from, to, index);
            if (_valList.Count > 0)
            {
                return new Row(_valList[0].CommandName);
            }
            return new Row(ui16MaxSize);
        }

        /// <summary>
        /// Sends ACMD_GetAllItems and makes one Row per non-empty value reply, in reply order; no
        /// replies give an empty list.
        /// </summary>
        public static List<Row> ReadAllSettings(ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index)
        {
            List<Row> nodeNumberList = new List<Row>();
            CMD_Get_Item(new IdItem((byte)CommandCode.ACMD_GetAllItems), netConnection, from, to, index);
            foreach (ValueMessage val in _valList)
            {
                nodeNumberList.Add(new Row(val.CommandName));
            }
            return nodeNumberList;
        }

        public static void ResetSettings(ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index)
        {
            CMD_Get_Item(new IdItem((byte)CommandCode.ACMD_DeleteAllItems), netConnection, from, to, index);
        }

        public static UInt16 ReadMaxSize(ErrorReport netConnection, Messaging.Address from, Messaging.Address to, Address index)
        {
            return GetMaxri16Size(CMD_Get_Item(new IdItem((byte)CommandCode.ACMD_GetMaxSize), netConnection, from, to, index));
        }

        #endregion

        /// <summary>
        /// Works on _valList, which WaitResponse filled from the same response just before. The
        /// first value needs at least 2 bytes; only bytes 0 and 1 are used, through
        /// ByteConverter.toBigEndian, and anything shorter, or no value at all, gives 0.
        /// </summary>
        private static UInt16 GetMaxri16Size(Response response)
        {
            UInt16 ui16Size = 0;
            if (_valList.Count > 0)
            {
                if (_valList[0].CommandName.Count >= 2)
                    ui16Size = ByteConverter.toBigEndian(new byte[2] { _valList[0].CommandName[0], _valList[0].CommandName[1] });
            }
            return ui16Size;
        }
    }
}
