/*
 * Runs array commands against one value id, addressed from fromA to toA over a NetworkConnection,
 * and keeps the outcome of the most recent command in static state. Each public operation wraps an
 * ACMD_ID code and its arguments in a parameter and sends it as a set-value request through
 * runSvJob and runJob. It then reads what handleResponses sorted into the value and error lists.
 * Those lists and the last response are shared by all calls, so results must be read before the
 * next operation starts. ResponseHasValues, ResponseHasErrors and getLastErrorResp describe only
 * the latest job.
 */
using System;
using System.Collections.Generic;

using Norvinia.Conversions;
using Norvinia.Diagnostics;
using Norvinia.Protocol;
using Norvinia.Protocol.Nmsg1v2;

namespace Norvinia.Data.Nms1
{
    public static class NMSArrayOperations
    {
        
        #region Data
        /// <summary>
        /// Filled only by handleResponses and cleared at the start of each job, so these lists hold
        /// the value and error replies of the latest job alone.
        /// </summary>
        static List<NMSCommandValue> _valList = new List<NMSCommandValue>();
        static List<NMSCommandError> _errList = new List<NMSCommandError>();
        #endregion Data

        #region ResponseOps
        static NMSResponse _lastResponse = null;
        /// <summary>
        /// Sorts the last response's contents by command type. Non-empty values go to _valList and
        /// errors go to _errList. An empty value is traced and dropped, so readers of _valList
        /// never see a zero-length value.
        /// </summary>
        private static void handleResponses()
        {
            foreach( NMSContent cont in _lastResponse.Responses )
            {
                if (cont.Command.Type == NMSCommand.commandType.VALUE)
                {
                    NMSCommandValue val = (NMSCommandValue)cont.Command;
                    if (val.ParameterData.Count == 0)
                    {
                        Trace.WriteLine("NMSArrayOperations::handleresponses - discarded empty value message.");
                        continue;
                    }
                    _valList.Add(val);
                }
                if (cont.Command.Type == NMSCommand.commandType.ERROR)
                {
                    _errList.Add((NMSCommandError)cont.Command);
                }
            }
        }

        public static NMSResponse LastResponse
        {
            get { return _lastResponse; }
        }

        public static bool ResponseHasValues
        {
            get { return _valList.Count > 0; }
        }

        public static bool ResponseHasErrors
        {
            get { return _errList.Count > 0; }
        }

        /// <summary>
        /// Requires a job to have run, since _lastResponse starts null. An invalid or empty
        /// response yields its own text; otherwise each error is appended with a trailing newline,
        /// and no errors gives an empty string.
        /// </summary>
        public static string getLastErrorResp()
        {
            string retVal = string.Empty;
            if (!_lastResponse.Valid || _lastResponse.Responses.Count == 0)
            {
                retVal = _lastResponse.toString();
                return retVal;
            }

            foreach (NMSCommandError err in _errList)
            {
                retVal = retVal + err.ToString() + "\n";
            }

            return retVal;
        }

        #endregion ResponseOps

        #region Job control
        /// <summary>
        /// Each code is cast to byte and passed as the first argument to the parameter constructors
        /// below.
        /// </summary>
        public enum ACMD_ID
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
            ACMD_SetAllItems = 12,
        }

        /// <summary>
        /// Clears both lists before posting, so replies from an earlier job cannot leak in. The
        /// response is read only after WaitAllDone returns.
        /// </summary>
        private static NMSResponse runJob(NMSRequest req, NetworkConnection conn)
        {
            _valList.Clear();
            _errList.Clear();
            conn.PostJob(req);
            conn.WaitAllDone(false);
            _lastResponse = (NMSResponse)req.GetResponse();
            handleResponses();
            return _lastResponse;
        }

        /// <summary>
        /// Every array operation goes out as a set-value request from fromA to toA for value id,
        /// carrying the parameter serialized by asArray.
        /// </summary>
        private static NMSResponse runSvJob(NMSParameter param, NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id)
        {
            NMSSetValueRequest req = new NMSSetValueRequest(fromA, toA, id, param.asArray());
            return runJob(req, conn);
        }

        #endregion Job control

        #region read/write

        public static void AddArrayItem(NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id, NMSArrayRow items)
        {
            NMSParameter param = new NMSParameterArrayAddRowArrCmd((byte)ACMD_ID.ACMD_AddNewItem, items);
            runSvJob(param, conn, fromA, toA, id);
        }

        public static void InsertArrayItem(NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id, UInt16 index, NMSArrayRow items)
        {
            NMSParameter param = new NMSParameterArraySetRowArrCmd((byte)ACMD_ID.ACMD_InsertItem, items);
            runSvJob(param, conn, fromA, toA, id);
        }

        public static void DeleteArrayItem(NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id, UInt16 index)
        {
            NMSParameter param = new NMSParameterArrayShortACmd((byte)ACMD_ID.ACMD_DeleteItem, index);
            runSvJob(param, conn, fromA, toA, id);
        }

        /// <summary>
        /// Sends two jobs in order: first a delete of the item at index, then a set carrying the
        /// new row. Afterwards the shared lists reflect only the set job.
        /// </summary>
        public static void SetArrayItem(NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id, UInt16 index, NMSArrayRow items)
        {
            DeleteArrayItem(conn, fromA, toA, id, index);
            NMSParameter param = new NMSParameterArraySetRowArrCmd((byte)ACMD_ID.ACMD_SetItem, items);
            runSvJob(param, conn, fromA, toA, id);
        }

        /// <summary>
        /// Picks a decoder by the id's dotted form and decodes the row's item bytes from offset
        /// zero, so the list holds at most one entry; an id not listed gives an empty list. For
        /// example, a "5.348" row with item bytes 03 14 becomes one channel pair with modulation 3
        /// and width 20. The decoders throw if the item bytes are shorter than their layout.
        /// </summary>
        public static List<NMSArrayType> createParamList(NMSArrayRow row, NMSValueID id)
        {
            List<NMSArrayType> retVal = new List<NMSArrayType>();
            switch (id.ToDottedString())
            {
                case "1.2304":
                    retVal.Add(new NMSArrayPRRoute(row.RowData, 0));
                    break;
                case "1.3208":
                    retVal.Add(new NMSArrayIPAddr(row.RowData, 0));
                    break;
                case "1.3209":
                    retVal.Add(new NMSArrayIPRoute(row.RowData, 0));
                    break;
                case "1.3226":
                    retVal.Add(new NMSArraySubUnitList(row.RowData, 0));
                    break;
                case "1.3264":
                    retVal.Add(new NMSArrayDeviceSetting(row.RowData, 0));
                    break;
                case "1.3265":
                    retVal.Add(new NMSArrayDeviceSetting(row.RowData, 0));
                    break;
                case "5.348":
                    retVal.Add(new NMSArrayChannelParameterPair(row.RowData, 0));
                    break;
                case "5.350":
                    retVal.Add(new NMSArrayChannelParameterPair(row.RowData, 0));
                    break;
                case "9.349":
                    retVal.Add(new NMSArrayChannelParameterPair(row.RowData, 0));
                    break;
                default:
                    return retVal;
            }
            return retVal;
        }
        #endregion read/write

        #region Data reading

        /// <summary>
        /// Returns the first two bytes of the first reply value as a count, or 0 when nothing came
        /// back. An error reply therefore also reads as 0; check ResponseHasErrors to tell the two
        /// apart.
        /// </summary>
        public static UInt16 GetArrayItemCount(NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id)
        {
            NMSParameter param = new NMSParameterArrayCmd((byte)ACMD_ID.ACMD_GetItemCount);
            NMSResponse resp = runSvJob(param, conn, fromA, toA, id);
            return GetUInt16Response(resp);
        }

        /// <summary>
        /// The first reply value's bytes are parsed as a row, with their first two bytes becoming
        /// its index. With no value, the result is an empty row carrying the requested index rather
        /// than null.
        /// </summary>
        public static NMSArrayRow GetArrayItem(NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id, UInt16 index)
        {
            NMSParameter param = new NMSParameterArrayShortACmd((byte)ACMD_ID.ACMD_GetItem, index);
            runSvJob(param, conn, fromA, toA, id); 
            if( _valList.Count > 0 )
            {
                return new NMSArrayRow(_valList[0].ParameterData);
            }

            //no such items with given id!
            return new NMSArrayRow(index);
        }

        /// <summary>
        /// Each value in the reply becomes one row, in reply order; an error or empty reply gives
        /// an empty list.
        /// </summary>
        public static List<NMSArrayRow> GetAllArrayItems(NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id)
        {
            List<NMSArrayRow> items = new List<NMSArrayRow>();
            NMSParameter param = new NMSParameterArrayCmd((byte)ACMD_ID.ACMD_GetAllItems);
            runSvJob(param, conn, fromA, toA, id);
            foreach (NMSCommandValue val in _valList)
            {
                items.Add(new NMSArrayRow(val.ParameterData));
            }
            return items;
        }

        #endregion Data reading

        #region Ops
        public static void DeleteAllArrayItems(NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id)
        {
            List<NMSArrayRow> items = new List<NMSArrayRow>();
            NMSParameter param = new NMSParameterArrayCmd((byte)ACMD_ID.ACMD_DeleteAllItems);
            runSvJob(param, conn, fromA, toA, id);
        }

        public static UInt16 GetMaxArraySize(NetworkConnection conn, NMSAddress fromA, NMSAddress toA, NMSValueID id)
        {
            NMSParameter param = new NMSParameterArrayCmd((byte)ACMD_ID.ACMD_GetMaxSize);
            NMSResponse resp = runSvJob(param, conn, fromA, toA, id);
            return GetUInt16Response(resp);
        }

        /// <summary>
        /// Decodes bytes 0 and 1 of the first value with FromNetData. It returns 0 when there is no
        /// value or the value has fewer than two bytes.
        /// </summary>
        private static UInt16 GetUInt16Response(NMSResponse r)
        {
            UInt16 retVal = 0;
            if (_valList.Count > 0 && _valList[0].ParameterData.Count >= 2)
            {
                byte[] data = { _valList[0].ParameterData[0], _valList[0].ParameterData[1] };
                retVal = ByteConverter.FromNetData(data);
            }
            return retVal;
        }
        #endregion Ops
    }
}
