/*
 * Converts between the text form of a transaction and NMS protocol request and response objects.
 * ReturnTexTransactionItem turns a request or response back into text fields.
 * CreateTransactionItem builds at most one GET or SET request from the first data entry.
 * CreateMultipleTrnItems walks a list of BinaryDataAtom entries and appends one or more requests
 * per entry to a list the caller supplies, mostly through _AddToTrnList, which applies common
 * data, delay and timeout. CreateRequest builds a single request from name-value settings.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using Norvinia.Data;
using Norvinia.Data.Nms1;
using Norvinia.Protocol.Transaction;
using Norvinia.Diagnostics;
using Norvinia.Conversions;
namespace Norvinia.Protocol.Nmsg1v2
{
    /// <summary>
    /// Creates NMS transaction objects from TextTransactionItem,
    /// BinaryDataAtom etc. objects.
    /// Note: IMPLICIT conversion in the function. 
    /// </summary>
    public static class NMSTransactionItemFactory
    {

        /// <summary>
        /// Returns a TextTransactionItem from the binary 
        /// </summary>
        /// <param name="ti"></param>
        /// <returns></returns>
        public static TextTransactionItem ReturnTexTransactionItem(TransactionItem ti)
        {
            // Only the five listed operation types set the operation text; any other type leaves
            // txTi.operation as the constructor left it.
            TextTransactionItem txTi = new TextTransactionItem();
            switch (ti.OperType)
            {
                case TransactionItem.trnOperType.GET: txTi.operation = "GET"; break;
                case TransactionItem.trnOperType.SET: txTi.operation = "SET"; break;
                case TransactionItem.trnOperType.VALUE: txTi.operation = "VALUE"; break;
                case TransactionItem.trnOperType.PING: txTi.operation = "PING"; break;
                case TransactionItem.trnOperType.STATUS: txTi.operation = "STATUS"; break;
            }
            // Items that are neither REQUEST nor RESPONSE get no addresses. The cast on the next
            // line throws InvalidCastException if a REQUEST item is not an NMSRequest.
            if (ti.GetTransactionItemType() == TransactionItem.trnType.REQUEST)
            {
                NMSRequest req = (NMSRequest)ti;
                txTi.fromdevice = req.GetSourceDevice().ToString(); // Int32
                txTi.todevice = req.GetDestinationDevice().ToString(); // Int32
                if (req.GetContent().Command.Type == NMSCommand.commandType.SETVAL)
                {
				}
			}
			else if (ti.GetTransactionItemType() == TransactionItem.trnType.RESPONSE)
            {
                NMSResponse resp = (NMSResponse)ti;
                // Response addresses are converted to UInt16 before formatting, so the text is the
                // unsigned 16-bit value. Request addresses are formatted directly.
                txTi.fromdevice = ((UInt16)resp.GetSourceDevice()).ToString();
                txTi.todevice = ((UInt16)resp.GetDestinationDevice()).ToString();
            }
            return txTi;
        }

        /// <summary>
        /// Create NMS transaction item from a TextTransactionItem object.
        /// This function is DEPRECATED, because multiple trn items 
        /// (e.g. several get / set requests) are not supported.
        /// </summary>
        /// <param name="tti"></param>
        /// <returns></returns>				
        public static TransactionItem CreateTransactionItem(TextTransactionItem tti)
        {
            // tri stays null for every operation type other than GET and SET, and that null is
            // what the method returns.
            TransactionItem tri = null;
            // Addresses stay 0 unless the operation is GET or SET.
            NMSAddress from014 = 0;
            NMSAddress to014 = 0;
            UInt16 nmsId = 0;
			
            TextTransactionItem.trnType opType = tti.GetTextTransactionItemType();

			Trace.Debug("NmsTrnItems.CreTrnItem: DEPRECATED FUNCTION. Use CreateMultipleTrnItems( ) instead ");
			
			// === Address from text-form to NMS: ===    
			// === Read from / to on the PC: ===    
           if (opType == TextTransactionItem.trnType.GET || opType == TextTransactionItem.trnType.SET)
            {
                from014 = (NMSAddress)(tti.fromdevice);
                to014 = (NMSAddress)tti.todevice; 
            }
			
            switch (opType)
            {

                case TextTransactionItem.trnType.GET:
					// With an empty Data list, nmsId stays 0 and a request for value ID 0 is
					// built.
					if (tti.Data.Count > 0) {
						nmsId = (UInt16)( NMSValueID)tti.Data[0].ID;
					}
                    tri = new NMSGetValueRequest(from014, to014, (NMSValueID)nmsId);
                    break;

                case TextTransactionItem.trnType.SET:
					// With an empty Data list, ba stays null and is passed to the SET request as
					// is.
					byte[] ba = null;
					if (tti.Data.Count > 0) {
						nmsId = (UInt16)( NMSValueID)tti.Data[0].ID;
						ba = TypeConverter.GetBytesFromHexString(tti.Data[0].Value);
					}
                    tri = new NMSSetValueRequest(from014, to014, (NMSValueID)nmsId, ba);
                    break;
				
				default:
					break;
			}
			// Only the first data entry's delay is used. A timeout of 0 keeps whatever default the
			// request already has.
			if (tri != null) {
				if (tti.Data.Count > 0) {
					tri.OptDelayMs = tti.Data[0].OptDelayMs;
				}
				if (tti.Content.timeoutms != 0) {
					tri.TimeoutMs = tti.Content.timeoutms;
				}
			}
            return tri;
        }

        /// <summary>
        /// Used only by CreateMultipleTrnItems( )
        /// </summary>
        /// <param name="tti"></param>
        /// <param name="bda"></param>
        /// <param name="trnItem"></param>
        /// <param name="trnItemList"></param>
        private static void _AddToTrnList(ref TextTransactionItem tti, ref BinaryDataAtom bda, ref TransactionItem trnItem, ref List<TransactionItem> trnItemList)
        {
            // PostApplyCommonData takes trnItem by ref and runs first, so the null check comes
            // after it and a null result adds nothing. The delay is always copied from the atom;
            // the timeout is copied only when it is non-zero. bdaLen stays 0 when the atom has no
            // Data and is used only in the trace.
            int bdaLen = 0;
			TransactionFactory.PostApplyCommonData(ref bda, ref trnItem);
            if (trnItem != null)
            {
                trnItem.OptDelayMs = bda.OptDelayMs;
                if (tti.Content.timeoutms != 0) {
                    trnItem.TimeoutMs = tti.Content.timeoutms;
                }
				if (bda.Data != null) {
					bdaLen = bda.Data.Count;
				}
				// Substring(0,3) needs a type text of at least three characters, otherwise it
				// throws ArgumentOutOfRangeException.
				Trace.Debug("[ProtNms].NmsTrnItems.AddToTrnLst " + trnItem.GetTransactionItemTypeAsText().Substring(0,3) + "  "
				   + trnItem.GetTrnItemOperTypeAsText() + "  dId=" + bda.DataId + " dLen=" + bdaLen.ToString());
                trnItemList.Add(trnItem);
            }
        }

		/// <summary>
		/// Builds an atom from the ID string and a GET request for that atom's DataId, then adds it
		/// through _AddToTrnList so common data, delay and timeout are applied.
		/// </summary>
		private static void AddSimpleGetItemToTrnList(ref TextTransactionItem tti, ref List<TransactionItem> trnItemList, NMSAddress from, NMSAddress to, string nmsId)
		{
			BinaryDataAtom bda = new BinaryDataAtom(nmsId);
			TransactionItem tri = new NMSGetValueRequest(from, to, (NMSValueID)bda.DataId);
			_AddToTrnList(ref tti, ref bda, ref tri, ref trnItemList);
		}
		
		/// <summary>
		/// Create trn items from a TextTransactionItem;
		/// Note: the operation type is stored in outer TTI structure - because
		/// the BinaryDataAtoms don't have that info.
		/// This is changed somewhat on 2010-02
		/// </summary>
		/// <param name="tti"> input </param>
		/// <param name="bdaList"> input BinaryDataAtom list</param>
		/// <param name="trnItemList"> output list </param>
		/// <returns></returns>
		public static List<TransactionItem> CreateMultipleTrnItems(TextTransactionItem tti, ref TransactionDataList bdaList, ref List<TransactionItem> trnItemList)
		{
			// Items are appended to trnItemList, which is not cleared, and the same list is
			// returned. Addresses are parsed only for the seven listed types. Any other type keeps
			// address 0 unless an atom overrides it.
			NMSAddress from014 = 0;
			NMSAddress to014 = 0;
			NMSAddress toDevice = 0;
			NMSAddress fromDevice = 0;
			string tmp = "";
			BinaryDataAtom bda = null;
			TransactionItem tri = null;
			// dl holds exactly one atom per loop pass. It is cleared and refilled before each
			// request is built from it.
			TransactionDataList dl = new TransactionDataList();
			bool addSingleTrnItemsToList = true;
			
			TextTransactionItem.trnType opType = tti.GetTextTransactionItemType();
			if (opType == TextTransactionItem.trnType.GET
			    || opType == TextTransactionItem.trnType.PING
			    || opType == TextTransactionItem.trnType.WINK
			    || opType == TextTransactionItem.trnType.RESTART
			    || opType == TextTransactionItem.trnType.IDENTITY
			    || opType == TextTransactionItem.trnType.VALUE
			    || opType == TextTransactionItem.trnType.SET) {
			    from014 = (NMSAddress)tti.fromdevice;
			    to014 = (NMSAddress)tti.todevice;
			}
			// fromDevice and toDevice keep the base addresses so that one atom's override does not
			// carry over to the next atom.
			toDevice = to014;
			fromDevice = from014;
			
			// cnt is the loop bound for the per-atom pass. It is forced to 0 for the special
			// operations below.
			int cnt = bdaList.Count;
			int cntWDup = bdaList.Count;
			Trace.Debug("[ProtNms.]NmsTrnItems.CreatMultTrnItems: TextTrnData.Count=" + cnt.ToString() + " bdaList.Count=" + cntWDup.ToString());

			// === PING,SENDPACKET,GETALL.. CommonTrnData ===
			if ( opType == TextTransactionItem.trnType.PING 
			  || opType == TextTransactionItem.trnType.WINK 
			  || opType == TextTransactionItem.trnType.RESTART
			  || opType == TextTransactionItem.trnType.IDENTITY ) {
				// PING, WINK, RESTART and IDENTITY ignore the atom list entirely and build fixed
				// requests.
				cnt = 0;
				tri = null;
				switch ( opType ) {
					case TextTransactionItem.trnType.PING: 
						// PING and WINK both GET the PING data ID. They differ only in the timing
						// value written into the caller's tti.Content: 2 for PING and 1 for WINK,
						// with an error count of 1 for both.
						tti.Content.errorcount = 1;
						tti.Content.timing = 2;
						tri = new NMSGetValueRequest(from014, to014, (NMSValueID)NmsConsts.GetDataId(NmsConsts.Operation.PING)); 
						addSingleTrnItemsToList = false;
						break;
					case TextTransactionItem.trnType.WINK: 
						tti.Content.errorcount = 1;
						tti.Content.timing = 1;
						tri = new NMSGetValueRequest(from014, to014, (NMSValueID)NmsConsts.GetDataId(NmsConsts.Operation.PING)); 
						addSingleTrnItemsToList = false;
						break;
					case TextTransactionItem.trnType.RESTART:
						// RESTART sends a SET whose ID and hex data both come from NmsConsts.
						byte[] ba = TypeConverter.GetBytesFromHexString(NmsConsts.GetData(NmsConsts.Operation.RESTART));
						tri = new NMSSetValueRequest(from014, to014, (NMSValueID)NmsConsts.GetDataId(NmsConsts.Operation.RESTART), ba);
						addSingleTrnItemsToList = false;
						break; 
					case TextTransactionItem.trnType.IDENTITY:
						// One GET is added per identity ID string longer than one character;
						// strings of length 0 or 1 are skipped. These are added directly, so tri
						// is null and nothing more is added below.
						string[] ids = NmsConsts.GetIdentityIdArray();
						foreach ( string s in ids ) {
							if ( s.Length > 1 ) {
								AddSimpleGetItemToTrnList(ref tti, ref trnItemList, (NMSAddress)( tti.fromdevice ), (NMSAddress)( tti.todevice ), s); 
							}
						}
						tri = null;
						addSingleTrnItemsToList = false;
						break;
						
					default: break;
				}
				// Special items are added here without _AddToTrnList, so they get no common data
				// and no delay, only the timeout when it is non-zero.
				if (tri != null) {
					if (tti.Content.timeoutms != 0) {
						tri.TimeoutMs = tti.Content.timeoutms;
					}
					trnItemList.Add(tri);
				}
				tri = null;
			}
			
			if ( addSingleTrnItemsToList ) {
				for (int i = 0; i < cnt; i++) {
					bda = bdaList.GetAt(i);
					
					// We *NEED* to interpret the OvrdFrom and OvrdTo setting here
					// since the nms-commands AND nms-values may have them.
					from014 = fromDevice;
					to014 = toDevice;
					if (bda.OvrdFrom != null) {
						from014 = (NMSAddress)(bda.OvrdFrom);
					}
					if (bda.OvrdTo != null) {
						to014 = (NMSAddress)( bda.OvrdTo);
					}
					
					// The common-operation check gets the first chance. A non-null result skips
					// the switch and is added at the end of the loop.
					tri = TransactionFactory.CheckCommonOperationBTrnItem(ref tti, ref bda);
					
					if (tri == null) {
						dl.Clear();
						dl.Add(bda);
						tmp = "[ProtNms.]NmsTrnItems.CreatMultTrnItems: NmsId " + bda.DataId;
						if (bda.ArrIdx >= 0) {
							tmp = tmp + "[ " + bda.ArrIdx.ToString() + " ] ";
						}
						string strTmp = "";
						if (bda.ItemOp != null) {
							strTmp = bda.ItemOp;
						}
						switch (opType) {
							case TextTransactionItem.trnType.PING:
								tri = null;
								break;

							case TextTransactionItem.trnType.WINK:
								tri = null;
								break;

							case TextTransactionItem.trnType.RESTART:
								tri = null;
								break;

							case TextTransactionItem.trnType.GET:
								// A GET whose ItemOp starts with "array" and has a negative index
								// is rewritten to "all1by1" at index 0. For example, ItemOp
								// "array" with ArrIdx -1 becomes index 0 and "all1by1", which
								// leads to the GetItemCount request below.
								if (bda.ArrIdx < 0 && strTmp.IndexOf("array") == 0) {
									bda.ArrIdx = 0;
									bda.ItemOp = strTmp = "all1by1";
								}
								bool implicitArrAllItems1By1 = false;
								// Any of these markers forces index 0, so the GetItemCount branch
								// is taken whenever the flag is set.
								if (     strTmp.IndexOf("all1by1") >= 0 
								      || strTmp.IndexOf("array.all") >= 0 
								      || strTmp.IndexOf("array.getall") >= 0  
								      || strTmp.IndexOf("array.all1by1") >= 0 
								      )
								{
									implicitArrAllItems1By1 = true;
									bda.ArrIdx = 0;
								}
								if ( bda.ArrIdx == 0 && implicitArrAllItems1By1 ) {
									byte[] baarrDummy = null;
									Trace.Debug( tmp + " GET Implicit ARRAY.GetAllItems (all1by1-wGetItemCnt(1))" ); 
									// Option 2 and the atom's position i in the list are recorded
									// on the atom before the request is built from dl.
									bda.ProtoOpt = 2; bda.ProtoOptPar = i;
									tri = new NMSSetValueRequest(ref dl, from014, to014, (NMSValueID)bda.DataId, NmsConsts.ACMD.GetItemCount, baarrDummy); 
								}
								else if (bda.ArrIdx == 0 && bda.ItemOp == "all" ) 
								{
									byte[] baarrDummy = null; //null because req.Content.Command.CommandParameter stays unchanged with it
									Trace.Debug(tmp + " GET Implicit ARRAY.GetAllItems(11)");
									// Reached only for the exact ItemOp "all" at index 0 without
									// an all-items marker. It sends the GetAllItems array command.
									tri = new NMSSetValueRequest(ref dl, from014, to014, (NMSValueID)bda.DataId, NmsConsts.ACMD.GetAllItems, baarrDummy); 
								} 
								else 
								{
									Trace.Debug(tmp + " GET");
									// Every other GET becomes a plain value request for the atom's
									// DataId.
									tri = new NMSGetValueRequest(ref dl, from014, to014, (NMSValueID)bda.DataId);
								}
								break;

							case TextTransactionItem.trnType.SET:
								// The exact ItemOp "plain" skips all array handling and sends Data
								// as a plain SET. Any other ItemOp with a negative index also ends
								// in a plain SET. For example, ArrIdx -1 with ItemOp "" skips the
								// array checks and reaches that SET.
								bool addPlainSetReq = true;
								if (strTmp == "plain") {
									// Important: do not include any NMS-STANDARD
									//  wrappers in the SET data !!
									addPlainSetReq = true;
								}
								if (addPlainSetReq && strTmp != "plain") {
									bool addSetReqData = true;
									// "array.clear" yields two items and no data-setting request:
									// an internal DeleteAllItems, then a GET built from that
									// request to read the array back.
									if (strTmp.IndexOf("array.clear") >= 0) 
									{ 
										byte[] baarrDummy = null;
										bda.ArrIdx = 0;
										bda.ProtoOpt = 4; bda.ProtoOptPar = i; // DeleteAllItems 
										Trace.Debug(tmp + " [1o2] ARRAY SET / Explicit ARRAY.DeleAllItems(6) - array.clear requested");
										tri = new NMSSetValueRequest(ref dl, from014, to014, (NMSValueID)bda.DataId, NmsConsts.ACMD.DeleteAllItems, baarrDummy); 
										tri.IsProtocolInternal = true;
										_AddToTrnList(ref tti, ref bda, ref tri, ref trnItemList);
										Trace.Debug(tmp + " [2o2] ARRAY SET / CLEAR - GET array length (added internally)");
										// The follow-up GET is applied with a copy that has index
										// -1, so the original atom keeps index 0.
										BinaryDataAtom bda2 = new BinaryDataAtom(bda);
										bda2.ArrIdx = -1;
										tri = new NMSGetValueRequest(ref tri, from014, to014, (NMSValueID)bda.DataId, false);
										tri.IsProtocolInternal = false; 
										_AddToTrnList(ref tti, ref bda2, ref tri, ref trnItemList);
										tri = null;										
										addSetReqData = false; addPlainSetReq = false;
									} else {
									// Index 0 without "array.aclear" first queues an internal
									// DeleteAllItems and then still falls through to add the item.
									// With "array.aclear" no delete is queued.
									if (bda.ArrIdx == 0 && strTmp != "array.aclear") { 
										byte[] baarrDummy = null;
										bda.ProtoOpt = 4; bda.ProtoOptPar = i; // DeleteAllItems 
										bda.ArrIdx = 0;
										Trace.Debug(tmp + " ARRAY SET / Implicit ARRAY.DeleAllItems(6) without array.aclear");
										tri = new NMSSetValueRequest(ref dl, from014, to014, (NMSValueID)bda.DataId, NmsConsts.ACMD.DeleteAllItems, baarrDummy); 
										tri.IsProtocolInternal = true;
										_AddToTrnList(ref tti, ref bda, ref tri, ref trnItemList);
										addPlainSetReq = false;
									}
									}
									// Indexes from 0 to 0xFFFE send an array command. "array.add"
									// is checked before "array.set", so an ItemOp containing both
									// gives AddNewItem. Without either, AddNewItem is used and the
									// prefix is added to strTmp for the trace text only.
									if (addSetReqData && bda.ArrIdx >= 0 && bda.ArrIdx < 0xFFFF)
									{
										NmsConsts.ACMD acmd = NmsConsts.ACMD.AddNewItem;
										if (strTmp.IndexOf("array.add") >= 0) {
											acmd = NmsConsts.ACMD.AddNewItem;
										} else if (strTmp.IndexOf("array.set") >= 0) {
											acmd = NmsConsts.ACMD.SetItem;
										} else {
											acmd = NmsConsts.ACMD.AddNewItem;
											if (strTmp.IndexOf("array.add") < 0 ) {
												strTmp = "array.add," + strTmp;
											}
										}
										Trace.Debug(tmp + " ARRAY SET / Function " + strTmp + " (" + ((UInt16)acmd).ToString() + ")  idx=" + bda.ArrIdx.ToString());
										// The atom's Data must be non-null here, since ToArray is
										// called on it.
										tri = new NMSSetValueRequest(ref dl, from014, to014, (NMSValueID)bda.DataId, acmd, bda.Data.ToArray());
										addPlainSetReq = false;
									}
								}
								if (addPlainSetReq) {
									Trace.Debug(tmp + " SET");
									tri = new NMSSetValueRequest(ref dl, from014, to014, (NMSValueID)bda.DataId, bda.Data.ToArray());
								}
								break;

							case TextTransactionItem.trnType.VALUE:
							    Trace.Debug(tmp + " VALUE");
							    // VALUE answers the request referenced by tti. Its routing data is
							    // copied and reversed so the response travels back toward the
							    // requester. The computed from and to addresses are not used here.
							    NMSRequest req = (NMSRequest)tti.GetRefTrnItem();
							    NMSRoutingData rout = new NMSRoutingData(req.GetContent().RoutingData);
							    rout.Reverse();
							    NMSCommandValue cmdValue = new NMSCommandValue((NMSValueID)bda.DataId, bda.Data.ToArray());
							    NMSContent content = new NMSContent(rout, cmdValue);
							    tri = new NMSResponse(req, content);
							    break;
						    
							default: 
								tri = null; 
								break;
						}
					}
					
					// Each request from this pass goes through _AddToTrnList, including internally
					// built ones, which may still drop it if common data nulls it.
					if (tri != null) {
						_AddToTrnList(ref tti, ref bda, ref tri, ref trnItemList);
					}
				}
			}
			return trnItemList;
		}
		
        /// <summary>
        /// Creates an NMS request from name-value-pairs.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>				
        public static Request CreateRequest(NameValueCollection settings)
        {
            Request nmsRequest;
            // The operation value is compared case-insensitively. A missing "operation" key yields
            // null, and the ToLower call then throws. Unknown values throw the generic Exception
            // below.
            switch (settings["operation"].ToLower())
            {
                case "getval":
                    // The ID text is converted to NMSValueID, then to UInt16, and back to
                    // NMSValueID for the constructor.
                    UInt16 id = (UInt16)(NMSValueID)settings["nmsid"];
                    nmsRequest = new NMSGetValueRequest((NMSAddress)settings["from"],
                                (NMSAddress)settings["to"], (NMSValueID)id);
                    break;
                case "setval":
                    UInt16 id2 = (UInt16)(NMSValueID)settings["nmsid"];
                    byte[] data = TypeConverter.GetBytesFromHexString(settings["data"]);
                    nmsRequest = new NMSSetValueRequest((NMSAddress)settings["from"],
                                                        (NMSAddress)settings["to"],
                                                        (NMSValueID)id2,
                                                        data);
                    break;
                case "sendpacket":
                    // "sendpacket" sends the hex-decoded data as a raw packet with no from or to
                    // addresses.
                    byte[] ba = TypeConverter.GetBytesFromHexString(settings["data"]);
                    nmsRequest = new NMSPrePacketReq(ba);
                    break;
                case "getall":
                    // "getall" needs only the two addresses and no value ID or data.
                    nmsRequest = new NMSGetAllValuesRequest((NMSAddress)settings["from"], (NMSAddress)settings["to"]);
                    break;
                default: throw new Exception("[ProtNms.]NmsTrnItems: Unknown/invalid operation");
            }
            return nmsRequest;
        }
    }
}
