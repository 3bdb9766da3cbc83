/*
 * Drives a request/response exchange over a framed binary protocol and turns the replies into
 * transaction data. ExecuteTransactionItem works through a queue of transaction items and sends
 * each request through HandleNMSRequest. HandleNMSRequest assigns a request ID, selects a handler
 * for that request, arms a timer and busy-waits until _waitingResp is cleared. ProcessDataBuffer
 * parses incoming bytes into frames; HandleReceivedFrame then either passes a matching reply to
 * the selected handler or treats GETVAL, SETVAL and MULTI frames as requests from the peer, which
 * are acknowledged and reported through a callback. Handlers collect replies in _replies and end
 * the exchange through FinishCurrent, FinishInternalStep or the timeout, and array handling can
 * queue extra requests that the same loop then sends.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Norvinia.Conversions;
using Norvinia.Protocol.Transaction;
using Norvinia.DateAndTime;
using Norvinia.Diagnostics;
using Norvinia.Configuration;
using Norvinia.Protocol.Nmsg1v2;
using Norvinia.Data.Nms1;
using Timer = Norvinia.DateAndTime.Timer;



namespace Norvinia.Protocol
{
	/// <summary>
	/// Summary description for NMSProtocol.
	/// </summary>
	public class ProtocolNMS : IProtocol
	{
		/// <summary>
		/// Value ID whose VALUE reply makes GetAllHandler end at once, whatever the counts say.
		/// </summary>
		private static ushort cEnd_id = 4095;
		/// <summary>
		/// Value ID whose VALUE reply carries, in its first two parameter bytes, the number of
		/// values GetAllHandler waits for; replies with this ID are not counted themselves.
		/// </summary>
		private static ushort cCount_id = 1;
		public const string NMSProtocolName = "norvinia_nmsg1p2";
		public const string NMSProtocolDeprName = "nmsg1p2";
		public const string csParameterErrMod = "errmode";
		public const string csParameterTrnTimeout = "trntmo";
		/// <summary>
		/// Used when the trntmo setting is absent, and for requests that carry no timeout of their
		/// own.
		/// </summary>
		private const int cDefaultTransactionTimeoutMs = 4000;


		//*************************************************
		#region Local Variables/Events

		public delegate void ResponseObserver(object sender, NMSContent res);

		public event ResponseObserver ResponseReceived;

		/// <summary>
		/// Guards _receivedDataBuffer and _receivedFrameBuffer between the receiving side and the
		/// request side; it is held only for short copy, parse and reset steps, never while a
		/// handler runs or while waiting for a reply.
		/// </summary>
		protected Mutex _recvMutex = new Mutex();
		protected Mutex _UpstreamFrameProcessMutex = new Mutex();
	
		/// <summary>
		/// Parsed frames waiting to be handled; ProcessFrameBuffer empties it in one swap.
		/// </summary>
		protected List<NMSContent> _receivedFrameBuffer = new List<NMSContent>();

		int _cfgTrnTimeoutMs = cDefaultTransactionTimeoutMs;
		/// <summary>
		/// Zero lets DoesReqIdMatch accept a VALUE or ERROR whose ID is off by one; any other value
		/// requires exact IDs.
		/// </summary>
		int _cfgErrorFrameHandleMode = 0;

		/// <summary>
		/// Source of the request ID given to each outgoing request.
		/// </summary>
		NMSRequestID _nmsReqId = new NMSRequestID(false);


		/// <summary>
		/// Single timer shared by all requests; OnTimeout ends the pending request when it fires.
		/// </summary>
		Timer _aTimer = new Timer();
		/// <summary>
		/// Set by ArmReplyWait and cleared only by FinishCurrent and FinishInternalStep;
		/// WaitForReply spins while it is set, and HandleReceivedFrame drops replies while it is
		/// clear.
		/// </summary>
		bool _waitingResp = true;
		NMSRequest _req;
		NMSRequest _timeRef;

		/// <summary>
		/// FIFO of items still to send in the current ExecuteTransactionItem call;
		/// GetArrayCountFirstHandler appends per-index requests here while a request is in flight.
		/// </summary>
		public List<TransactionItem> _InternalTrnList = new List<TransactionItem>();

		/// <summary>
		/// Replies collected for the request in _req; cleared at the start of every request and
		/// turned into the response by FinishCurrent or FinishInternalStep.
		/// </summary>
		private List<NMSContent> _replies = new List<NMSContent>();
		/// <summary>
		/// Scratch list that holds one upstream frame while it is converted; it is emptied right
		/// after.
		/// </summary>
		private List<NMSContent> _upstreamContent = new List<NMSContent>();

		/// <summary>
		/// Handler for the request in flight. SelectHandler replaces it for every request, and
		/// HandleResponse calls it for each matched reply.
		/// </summary>
		private NMSRequestHandlers.requestHandler _requestHandler = new NMSRequestHandlers.requestHandler(NMSRequestHandlers.DefaultHandler);


		/// <summary>
		/// Built by the first constructor call and shared by all instances; GetAllHandler compares
		/// the first VALUE against it.
		/// </summary>
		private static NMSValueID cGetAll_id = null;

		/// <summary>
		/// Per-request counters used by the array and get-all handlers; ArmReplyWait resets both to
		/// zero before each request that is waited for.
		/// </summary>
		int expected_count, got_values;

        int _diagCountReq = 0, _diagCountValue = 0; // Just for tracing-purposes

		/// <summary>
		/// Static set of handlers. Each one receives the protocol instance and a single reply, and
		/// decides whether to keep waiting, record the reply or end the request.
		/// </summary>
		private static class NMSRequestHandlers {
			//*************************************************
			public delegate void requestHandler(ProtocolNMS proto, NMSContent received);
			//*************************************************
			/** OK, complicated stuff now: every REQTYPE has its own handler and CURRENT one is selected to be used.
			 * In case there is operation specific handling, as parsig protocol options, they are checked first.
			 */
			public static requestHandler SelectHandler(NMSContent cont) {
				// Without a data atom the protocol option stays None, so the command type alone
				// decides the handler.
				string logtxto = "";
				BinaryDataAtom axd = null;
				return(SelectHandler(ref axd, cont, ref logtxto));
			}
			//*************************************************
			/** OK, complicated stuff now: every REQTYPE has its own handler and CURRENT one is selected to be used.
			 * In case there is operation specific handling, as parsig protocol options, they are checked first.
			 */
			public static requestHandler SelectHandler(ref BinaryDataAtom bda, NMSContent cont, ref string errMsg) {
				// Choice order: a protocol option on the atom wins. Otherwise the command type
				// decides: a SETVAL on one fixed dotted value ID gets GetAllHandler, and
				// everything else gets DefaultHandler. Example: an atom with GetItemCount selects
				// GetArrayCountFirstHandler even for a SETVAL.
				requestHandler rh = null;


				NmsConsts.ProtoOpt po = NmsConsts.ProtoOpt.None;

				// A null atom leaves the option at None; HandleNMSRequest passes null for requests
				// whose data list does not hold exactly one atom.
				if(bda != null) {
					po = (NmsConsts.ProtoOpt)bda.ProtoOpt;
				}


				switch(po) {
					case NmsConsts.ProtoOpt.GetItemCountForGet1By1:
						rh = new requestHandler(GetArrayCountFirstHandler);
						break;
					case NmsConsts.ProtoOpt.GetItemCountForDelete1By1:
						rh = new requestHandler(GetArrayCountFirstHandler);
						break;
					case NmsConsts.ProtoOpt.GetItemCount:
						rh = new requestHandler(GetArrayCountFirstHandler);
						break;
					case NmsConsts.ProtoOpt.None:
						break;
				}

		
				// Default now
				if(rh == null) {
				
					rh = new requestHandler(DefaultHandler);

					switch(cont.Command.Type) {


						case NMSCommand.commandType.GETVAL:

							rh = new requestHandler(DefaultHandler);				
							NMSCommandGetVal gv = (NMSCommandGetVal) cont.Command;
						
							break;

						case NMSCommand.commandType.SETVAL:


							NMSCommandSetVal sv = (NMSCommandSetVal) cont.Command;
							// Compared as dotted text, so only an exact string match selects
							// GetAllHandler.
							bool isDeleteAll = sv.NMSValueID.ToDottedString() == "1.3091";

							if(isDeleteAll == true) {
								rh = new requestHandler(GetAllHandler);
							}

							break;
						default:
							rh = new requestHandler(DefaultHandler);						
							break;
					}
				}

				return(rh);
			}

			//***********************************************
			public static void GetArrayCountFirstHandler(ProtocolNMS proto, NMSContent response) {
				// Handles an array read that fetches the item count first. The first VALUE is the
				// count; for GetItemCountForGet1By1 it queues one GETVAL per index on
				// _InternalTrnList and ends the current request, and ExecuteTransactionItem then
				// sends the queued reads. Later VALUEs are only recorded, and an ERROR fails the
				// request.
				NMSCommandValue v = null;
				bool value_rec = response.Command.Type == NMSCommand.commandType.VALUE;
				bool error_rec = response.Command.Type == NMSCommand.commandType.ERROR;
				bool _nonSuccess = false;
				Trace.Debug("ProtNms.GetArrayCountFirstHandler( ) : " + proto.GetTraceName());
				// Copying the atom's option, parameter and index onto the reply lets
				// NmsContentsToStdTrnItem place array data by index later.
				BinaryDataAtom currBDA = proto.CurrentReq.GetSingleBDA();

				if(currBDA != null) {
					response.ProtoOpt = currBDA.ProtoOpt;
					response.ProtoOptPar = currBDA.ProtoOptPar;
					// GetArrayCOuntFirstHandler case
					response.ArrIdx = currBDA.ArrIdx;
				}

				if(value_rec == true) {
					v = (NMSCommandValue) response.Command;
					proto.got_values++;

					// In original CURRENT REQ (not any internal ones made by this handler)
					if(proto.got_values == 1) {
						// got_values was reset by ArmReplyWait, so this branch runs for the first
						// VALUE of the request.
						ushort arrayItemCount = 0;


						// Array item count
						if(v.ParameterData.Count >= 2) {
							List<byte> _val = v.GetDataContentListCopy();
							byte [] _values = _val.ToArray();
							Trace.Debug(" ");
							// The count is big-endian in the first two bytes: 0x01 0x02 gives 256
							// + 2 = 258.
							arrayItemCount = (ushort) ((_values[0] << 0x08) + _values[1]);
							Trace.Debug("ProtNms.GetArrayCountFirstHandler( ): GetItemCount says " + arrayItemCount + " items " + proto.GetTraceName());
							Trace.Debug("ProtNms.GetArrayCountFirstHandler( ): Adding item count response to the list " + v.ToString());


							// Saving the array count response
							NMSContent cc = response;
							// cc and response are the same object, so the stored reply itself is
							// marked ArrIdx -1, and NmsContentsToStdTrnItem reads it as plain data
							// rather than as an array item.
							cc.ArrIdx = -1;
							proto.AddReply(response);

							if(arrayItemCount == 0) {
								Trace.Debug("ProtNms.GetArrayCountFirstHandler( ): No items in array " + proto.GetTraceName());
								// Clearing the atom skips the queueing below, since there are no
								// items to fetch.
								currBDA = null;
							} else {
								// Uh, oh, this is very protocol specific thing;
								// We're just modifying original request to fetch individual array items
								// This makes custom tool (ntool) write-response compatible to individually addressed.
								TextTransactionItem ttrn = proto.CurrentReq.GetOriginalTextTransaction();
								ttrn.IncTotalToReceiveCount(1);
							}
							// Set whenever a count could be read, which sends the count reply out
							// through FinishCurrent. With fewer than two bytes, the request ends
							// through FinishInternalStep without a callback.
							_nonSuccess = true;


						}

						// Adding other array items as internal transactions (no returns values expected)
						if(currBDA != null) {
							Trace.Debug(" ");
							TextTransactionItem ttrn = proto.CurrentReq.GetOriginalTextTransaction();
							NmsConsts.ProtoOpt po = (NmsConsts.ProtoOpt) currBDA.ProtoOpt;
							switch(po) {
								case NmsConsts.ProtoOpt.GetItemCountForGet1By1:
								
									if(arrayItemCount > 0) {
										TransactionDataList ntd = new TransactionDataList();
										for(int i = 0; i < arrayItemCount;i++) {
											ntd.Clear();
											// Each per-index atom is a copy with ArrIdx set and
											// ProtoOpt cleared, so SelectHandler gives it
											// DefaultHandler instead of running the count step
											// again.
											BinaryDataAtom a = new BinaryDataAtom(currBDA);
											a.ArrIdx = i;
											a.ProtoOpt = 0;								
											ntd.Add(a);

											TransactionItem newTi = new NMSGetValueRequest(ref ntd, (NMSAddress) proto.CurrentReq.GetSourceDevice().ToString(), (NMSAddress) proto.CurrentReq.GetDestinationDevice().ToString(), (NMSValueID) a.DataId);						
											newTi.CopySpawnedFields(proto.CurrentReq);
											// The responses from the first (count) GET is
											// not evaluated in any direction, but the responses
											// from others are..
											if(i > 0) {
												// Index 0 makes no call and each further index makes
												// one, so 3 items call IncOrigTextExpectedItemCount
												// twice.
												newTi.IncOrigTextExpectedItemCount(1);
											}
											Trace.Debug("ProtNms.GetArrayCountFirstHandler( ): Adding internal REQ for array Index " + i + " from " + proto.CurrentReq.GetSourceDevice().ToString() + " to " + proto.CurrentReq.GetDestinationDevice().ToString());
											Trace.Debug(" ");
											// Left non-internal so that DefaultHandler stores each
											// item reply and FinishCurrent delivers it through the
											// callback.
											newTi.IsProtocolInternal = false;

											proto._InternalTrnList.Add(newTi);
										}
									}
									break;

								case NmsConsts.ProtoOpt.GetItemCountForDelete1By1:
								// For GetItemCountForDelete1By1, and for plain GetItemCount, which
								// matches no case, nothing is queued and only the count reply is
								// delivered.
								break;
							}
						}

						// Now, get the LONG LIST! (_InternalTrnList) executed
						// (see the "while" in executeTransactionItem)
						if(_nonSuccess) {
							proto.FinishCurrent(true, "");
						} else {
							proto.FinishInternalStep(true, "");
						}
					
					} else {
						// Not a first response, just a array item
						proto.AddReply(response);
					}
				} else if(error_rec == true) {
					// An ERROR at any point fails the whole array request.
					proto.FinishCurrent(false, "error in ARRAY handling procedure");
					return;
				}

				return;
			}

			//***********************************************
			public static void RejectionHandler(ProtocolNMS proto, NMSContent response) {
				// Ends the request as failed without looking at the reply content.
				proto.FinishCurrent(false, "Rejection handler handled (not supported operation or such)");
				return;
			}



			//***********************************************
			public static void ArrayGetAllHandler(ProtocolNMS proto, NMSContent response) {
				// Records every reply and never ends the request on a VALUE. The run ends on an
				// ERROR, or when OnTimeout fires, which then counts it a success if any reply
				// arrived.
				proto.AddReply(response);
				proto.MarkUpStreamEventSeen();
				bool error_rec = response.Command.Type == NMSCommand.commandType.ERROR;
				if(error_rec == true) {
					proto.FinishCurrent(false, "error in ARRAY GET ALL");
					return;
				}
			}

			//***********************************************
			public static void GetAllHandler(ProtocolNMS proto, NMSContent response) {
				// Collects a stream of VALUE replies. Every reply is stored, but only VALUEs other
				// than the count ID are counted. The request ends at the end ID, when the count
				// reaches the announced total, or on an ERROR. Example: a count VALUE announcing 3
				// followed by three other VALUEs finishes with success after the third.
				NMSCommandValue v = null;
				proto.AddReply(response);

				bool value_rec = response.Command.Type == NMSCommand.commandType.VALUE;
				bool error_rec = response.Command.Type == NMSCommand.commandType.ERROR;
				bool _FINISH_PROCESSING = false;
				string tempStr = "";
				if(value_rec == true) {
					v = (NMSCommandValue) response.Command;
					// When the first VALUE has the GETALL ID, it is kept out of the count.
					if(proto.got_values == 0 && v.ValueID == cGetAll_id) {
						Trace.Debug("ProtNms.GetAllHandler: GET ALL - Not counting in the the response VALUE of orig 1.3091=01 write");
						value_rec = false;
					}
				}

				if(value_rec == true) {
					if(v.ValueID != (NMSValueID) cCount_id) {
						proto.got_values++;
					}
					if(proto.got_values == 1) {
						Trace.Debug("ProtNms.GetAllHandler: GET ALL counter # " + proto.got_values);
					}
					// Keeps the upstream activity marker fresh while a long stream arrives.
					proto.MarkUpStreamEventSeen();
					if(v.ValueID == (NMSValueID) cCount_id) {
						byte [] byte_count = new byte[2];
						v.ParameterData.CopyTo(byte_count, 0);
						// Only the first two parameter bytes are read into the expected count.
						proto.expected_count = ByteConverter.FromNetData(byte_count);
                        Trace.Info("ProtNms.GetAllHandler: GET ALL Expected count is " + proto.expected_count);
					}
					if(v.ValueID == (NMSValueID) cEnd_id) {
						Trace.Debug("ProtNms.GetAllHandler: GET ALL Ending to END ID. Expected # " + proto.expected_count + " currently " + proto.got_values); 
					}
					if(proto.expected_count == proto.got_values && proto.expected_count > 0) {
						Trace.Debug("ProtNms.GetAllHandler: GET ALL Ending to EXPECTED COUNT");
					}
					// An announced total of zero never ends the run by count; only the end ID, an
					// ERROR or the timeout can end it.
					_FINISH_PROCESSING = ((v.ValueID == (NMSValueID) cEnd_id) || ((proto.expected_count > 0) && (proto.expected_count == proto.got_values)));
				} // VALUE recv
				
				if(_FINISH_PROCESSING || (error_rec == true)) {
					if(error_rec) {
						tempStr = "error in GET ALL";
						proto.FinishCurrent(false, tempStr);
					} else {
						proto.FinishCurrent(true, tempStr);
					}
				} 
			}

			//***********************************************
			public static void DefaultHandler(ProtocolNMS proto, NMSContent response) {
				// Ends the request on the first VALUE (success) or ERROR (failure, with a message
				// built from the code and its text). An ACK or any other type is stored, but the
				// request keeps waiting.
				BinaryDataAtom currBDA = proto.CurrentReq.GetSingleBDA();
				if(currBDA != null) {
					response.ProtoOpt = currBDA.ProtoOpt;
					response.ProtoOptPar = currBDA.ProtoOptPar;
					response.ArrIdx = currBDA.ArrIdx;
				}

				proto.MarkUpStreamEventSeen();
				// Replies to internal requests are not kept, so _replies stays empty for them.
				if(!proto.CurrentReq.IsProtocolInternal) {
					proto.AddReply(response);
				} else {
					Trace.Debug("ProtNms.defaultHandler, _replies. Not adding " + proto.GetTraceName() + " : internal operation");
				}

				bool value_rec = response.Command.Type == NMSCommand.commandType.VALUE;
				bool error_rec = response.Command.Type == NMSCommand.commandType.ERROR;
					
				if(error_rec == true) {
					NMSCommandError err = (NMSCommandError) response.Command;
					proto.FinishCurrent(false, ((int) err.ErrorCode) + " : " + err.GetErrorCodeText());
				} else if(value_rec == true) {
					proto.FinishCurrent(true, "");
				}
			}
		}
		//***********************************************


		#endregion Local Variables/Events
		//*************************************************
		#region Public Properties

		public override string Name { 
			get {
				return (NMSProtocolName);
			}
		}

		/// <summary>
		/// The request is built using prepareRequest method. Response is received using Receive function. 
		/// </summary>
		public NMSRequest Request { 
			get {
				return (_req);
			}
		}
		/// <summary>
		/// after this time a receive request is timed out
		/// </summary>
		public int TimeoutInterval { 
			// Default timeout that HandleNMSRequest applies when a request has none.
			get {
				return (_cfgTrnTimeoutMs);
			}
			set {
				_cfgTrnTimeoutMs = value;
			}
		}

		public int ErrorFrameHandleMode {
			get { 
				return (_cfgErrorFrameHandleMode);
			}
			set {
				_cfgErrorFrameHandleMode = value;
			}
		}

		public NMSRequest CurrentReq {
			get {
				return (_req);
			}
		}

		#endregion Public Properties

		//*************************************************
		#region Constructor
		/// <summary>
		/// Constructor for NMSProtocol.
		/// </summary>
		public ProtocolNMS(Dictionary <string, string> settings) {
			// Settings are read once here; errmode defaults to 0 and trntmo to 4000 ms.
			_aTimer.Elapsed+=new ElapsedEventHandler(OnTimeout);
            _cfgErrorFrameHandleMode = FlexSettings.GetIntWithDefaultValue(settings, csParameterErrMod, 0);
            _cfgTrnTimeoutMs = FlexSettings.GetIntWithDefaultValue(settings, csParameterTrnTimeout, cDefaultTransactionTimeoutMs);
            // Only the first instance creates the static ID; later constructors reuse it.
            if (cGetAll_id == null)
            {
                cGetAll_id = new NMSValueID(NmsConsts.Get(NmsConsts.Operation.GETALL, NmsConsts.Part.DataId));
            }
		}
		#endregion Constructor
		//*************************************************
		#region Local Helper functions
		//*************************************************
		#endregion Local Helper functions

		#region IProtocol Members

		public override bool IsTextProtocol() {
			return(false);
		}

        //*************************************************
        public override void ProcessDataBuffer() {
            // Handle now at protocol end or later on?
            _recvMutex.WaitOne();
            // Raw bytes are parsed into whole frames under the lock; the frames are handled after
            // the lock is released.
            NMSFrameUtil.HandleIncomingData(_receivedDataBuffer, _receivedFrameBuffer, _traceName);
            bool received_frames_in_queue = _receivedFrameBuffer.Count > 0;
            // If not, they can be processed in "run"
            _recvMutex.ReleaseMutex();
            if (received_frames_in_queue) {
                ProcessFrameBuffer();
            }
        }


		private void AddReply(NMSContent content) {
			Trace.Debug("ProtNms.AddR ^ " + GetMediaTraceName() + " NewCount=" + (_replies.Count + 1));
            _replies.Add(content);
		}

		//***********************************************
		private void ProcessFrameBuffer() {
			_recvMutex.WaitOne();
			// With nothing queued, the call sleeps 1 ms, which slows a caller that polls in a
			// loop.
			bool something = _receivedFrameBuffer.Count > 0;
			if(!something) {
				_recvMutex.ReleaseMutex();
				Thread.Sleep(1);
				return;
			}

			// Clone
			List<NMSContent> datap = new List<NMSContent>(_receivedFrameBuffer);
			// Clear original
			_receivedFrameBuffer.Clear();
			// Frames are handled from a snapshot outside the lock, so frames that arrive meanwhile
			// queue up for the next call.
			_recvMutex.ReleaseMutex();

			foreach(NMSContent c in datap) {
				HandleReceivedFrame(c);
			}
		}

		//***********************************************
		private void HandleResponse(NMSContent content) {
			// The ACK duration is measured from the request start, once, on the first ACK, and
			// then kept.
			if(content.Command.Type == NMSCommand.commandType.ACK) {
				if(_req.AckDurationMs == 0) {
					try {
						TimeSpan ts = DateTime.Now.Subtract(_req.dtTrnStart);
						_req.AckDurationMs = (int)ts.TotalMilliseconds; 
					} catch(Exception) {
						Trace.Error("ProtNms.handleRES: Exception: ackdur calc failed @ " + _traceName);
					}
				}
			}



			evResponseReceived(content);
			// The event and the handler see the reply before it is recorded on the request, and
			// the handler may already have finished the request by then.
			_requestHandler(this, content);
			_req.Record(content);

			// Reset response timer for ACK: This is done for the case that writes can take
			// a long time to happen. ACK is returned quite fast in error situations as well as
			// if the target device has upstream polling service.
			if(content.Command.Type != NMSCommand.commandType.ACK) {
				_aTimer.ResetTiming();            
			}
		}


		//***********************************************
		private void evResponseReceived(NMSContent c) {
			// Raised only when a subscriber exists, and before the handler sees the reply.
			if(ResponseReceived != null) {
                Trace.Warn("ProtNms.evRespeRcvd() ...WARNING/ERROR: What app is using this?. Report to JDo");
				ResponseReceived(this, c);
			}
		}

		//***********************************************
		public override TransactionItem ExecuteTransactionItem(int iJobId, TransactionItem tiIn) {
			// Runs the given item and any items queued while it runs, one at a time in arrival
			// order. Requests block in HandleNMSRequest until they are done; response items are
			// sent without waiting. Returns the response of the last request sent, or null when
			// only response items ran.
			NMSResponse rspa = null;
			TransactionItem tItem = null;

			// The entry item goes into the same queue as the items handlers spawn, so this loop
			// runs all of them.
			_InternalTrnList.Add(tiIn);

			while(_InternalTrnList.Count > 0) {
				tItem = _InternalTrnList[0];
				_InternalTrnList.RemoveAt(0);
				if(tItem.GetTransactionItemType() == TransactionItem.trnType.REQUEST) {
					Trace.Debug("ProtNms.ETrI v " + GetMediaTraceName() + " sending DOWNSTRM REQ jobId=" + iJobId);
					rspa = HandleNMSRequest((NMSRequest) tItem, true);
				} else {
					Trace.Debug("ProtNms.ETrI v " + GetMediaTraceName() + " sending DOWNSTRM RES ****");
					List<byte> dataToWrite = new List<byte>();
					NMSResponse nr = (NMSResponse) tItem;
					// The outgoing ID is the stored ID plus one, cast back to ushort, so 0xFFFF
					// wraps to 0.
					nr.SetRequestId((ushort)(nr.GetRequestId() + 1));
					nr.CreateFrame().GetData(dataToWrite);
					nr.CallSendFunction(this, dataToWrite);
					tItem.DoneOK = true;
				}
			}
			return(rspa);
		}
		//***********************************************
		/** Just ajust the lists, containing data comparable to the data in BinaryDataAtom */
		protected void MarkNonDefaults(NMSContent c, ref string dfltFromNative, ref string dfltToNative, ref BinaryDataAtom tda) {
			// The From override is always taken from the content; the To override is set only when
			// it differs from the default, so an unchanged To stays empty.
			tda.OvrdFrom = c.From.ToSubUnitString();

			if(dfltToNative != c.To.ToSubUnitString()) {
				tda.OvrdTo = c.To.ToSubUnitString();
			}
		}

		//***********************************************
		protected int GetNMSCommandTypeCount(List<NMSContent> _contentList, NMSCommand.commandType ct) {
			// Counts the contents of one command type; an empty list gives 0.
			int _valCnt = 0;

			if(_contentList.Count > 0) {
				foreach(NMSContent cont in _contentList) {
					if(cont.Command.Type == ct) {
						_valCnt++;
					}
				}
			}
			return(_valCnt);
		}

		//***********************************************
		protected void CopyRevOrigBdaAddresses(ref BinaryDataAtom origBda, ref BinaryDataAtom bda) {

			#region Ovrd from
			// Swaps direction, so the reply goes from the original's target back to its source.
			// When the original has no address override, the new source stands in for it.
			if(origBda != null) {

				bda.OvrdFrom = origBda.OvrdTo;
				bda.OvrdTo = origBda.OvrdFrom;
				bda.OvrdAddr = origBda.OvrdAddr;

				if(String.IsNullOrEmpty(bda.OvrdAddr)) {
					bda.OvrdAddr = bda.OvrdFrom;
				}
			}
			#endregion
		}

		//***********************************************
		protected void NmsContentsToStdTrnItem(bool onlyValues, List<NMSContent> _contentList, TransactionItem ti, bool wasSuccess, string optErrorMsg) {
			// Converts a list of received contents into data atoms on ti. Default addresses come
			// from ti, or are swapped from the original text transaction when there is one. A
			// failure with no VALUE and no existing data yields one placeholder atom that carries
			// the error text. Otherwise, when ti has no data yet, each ERROR, SETVAL, GETVAL or
			// VALUE content becomes one atom. If ti already holds data, nothing is added.
			List<byte> readData = null;
			BinaryDataAtom ltda = null;
			int rIdx = -1;


			NMSAddress _fromAddr = new NMSAddress(ti.AddrFromAsString);
			NMSAddress _toAddr = new NMSAddress(ti.AddrToAsString);
			string _dfltFromNative = _fromAddr.ToSubUnitString();
			string _dfltToNative = _toAddr.ToSubUnitString();



			TextTransactionItem origTrn = ti.GetOriginalTextTransaction();
			if(origTrn != null) {
				// The reply runs opposite to the original text request, so its To becomes the
				// default From.
				_fromAddr = (NMSAddress) origTrn.Content.to;
				_toAddr = (NMSAddress) origTrn.Content.from;
				_dfltFromNative = _fromAddr.ToSubUnitString();
				_dfltToNative = _toAddr.ToSubUnitString();
			}
			int _valCnt = GetNMSCommandTypeCount(_contentList, NMSCommand.commandType.VALUE);
			// Data-problem!
			if((!wasSuccess) && (_valCnt == 0) && (ti.TrnData.Count == 0)) {
				Trace.Warn("ProtNms.CTTI ^ " + GetMediaTraceName() + " - special error case handling (no data/no response)");
				readData = new List<byte>();
				// The request's first atom serves as the template, so its ID and options carry
				// over; otherwise the atom is built from the request's value ID.
				if(_req.TrnData.Count > 0) {
					rIdx = _req.TrnData.GetAt(0).ArrIdx;
					ltda = new BinaryDataAtom(_req.TrnData.GetAt(0));
				} else {
					ltda = new BinaryDataAtom(_req.GetValueId().ToDottedString(), readData, null);
				}

				ltda.OptErrorMsg = optErrorMsg;
				ltda.ArrIdx = rIdx;
				if(_req.refBda != null) {
					CopyRevOrigBdaAddresses(ref _req.refBda, ref ltda);
				} else {
					ltda.OvrdFrom = _dfltFromNative;
					ltda.OvrdTo = _dfltToNative;
					ltda.OvrdAddr = ltda.OvrdFrom;
				}
				ti.TrnData.Add(ltda);
			} else if(_contentList.Count > 0 && ti.TrnData.Count == 0) {
				int tempNo = -1;
				foreach(NMSContent _cont in _contentList) {
					tempNo = -1;
					rIdx = _cont.ArrIdx;

					readData = new List<byte>();
					// A non-negative index reads the content as one array item; tempNo receives
					// the index found in the data and is only traced.
					if(rIdx >= 0) {
						_cont.Command.GetArrayDataContent(readData, out tempNo);
						Trace.Debug("ProtNms.CTTI ^ " + GetMediaTraceName() + " Read Array item  expectIdx=" + rIdx + " rdIdx=" + tempNo + " dLen=" + readData.Count + " @ " + _traceName);
					} else {
						_cont.Command.GetDataContentListCopy(readData);
					}

					string _valueIDAsDotted = "";
					string _optExp = "";
					bool handle = true;

					#region Error, GetVal, SetVal -> BDA
					switch(_cont.Command.Type) {
						// From a purely socket-protocol point of view, an error is a ...'loss of communication'??
						case NMSCommand.commandType.ERROR:
							NMSCommandError ce = (NMSCommandError) _cont.Command;
							ushort ecn = (ushort) ce.ErrorCode;
							// ERROR frames carry no value ID of their own, so the request's ID is
							// used.
							_valueIDAsDotted = _req.GetValueId().ToDottedString(); // sure?
							_optExp = "Device: " + ecn + " " + ce.GetErrorCodeText();
							break;
						case NMSCommand.commandType.SETVAL:
							_valueIDAsDotted = ((NMSCommandSetVal) _cont.Command).NMSValueID.ToDottedString();
							break;
						case NMSCommand.commandType.GETVAL:
							_valueIDAsDotted = ((NMSCommandGetVal) _cont.Command).ValueID.ToDottedString();
							break;
						case NMSCommand.commandType.VALUE:
							_valueIDAsDotted = ((NMSCommandValue) _cont.Command).ValueID.ToDottedString();
							break;
						// ACKs and unknown types produce no atom.
						case NMSCommand.commandType.ACK:
							handle = false;
							break;
						default:
							//Last case: Illegal content list received
							handle = false;
							break;
					}
					#endregion


					if(handle) {
						// The current request's first atom is the template; when there is none, a
						// bare atom is built from the reply's ID and data.
						BinaryDataAtom o = _req.TrnData.GetAt(0);


						if(o == null) {
							ltda = new BinaryDataAtom(_valueIDAsDotted, readData, null);
							if(_req.refBda != null) {
								CopyRevOrigBdaAddresses(ref _req.refBda, ref ltda);
							}
						} else {
							ltda = new BinaryDataAtom(o);
							if(_req.refBda != null) {
								// The direction is reversed from refBda only when the template has
								// no From override yet.
								if(String.IsNullOrEmpty(ltda.OvrdFrom)) {
									ltda.OvrdFrom = _req.refBda.OvrdTo;
									ltda.OvrdAddr = ltda.OvrdFrom;
									ltda.OvrdTo = _req.refBda.OvrdFrom;
								}
							}
							ltda.DataId = _valueIDAsDotted;
							ltda.SetData(readData);
						}
				#region MarkNonDefaults
				// Applied after the template copy, so the content's own From always wins.
				MarkNonDefaults(_cont, ref _dfltFromNative, ref _dfltToNative, ref ltda);
				#endregion
				if(String.IsNullOrEmpty(_optExp) == false) {
					ltda.OptErrorMsg = _optExp;
				}
				// The index comes from the reply, as set by the handlers, not from the template.
				ltda.ArrIdx = rIdx;
				ti.TrnData.Add(ltda);
				} //HANDLED!
			} // FOR EACH content
		
			Trace.WriteLine("ProtNms.CTTI ^ " + GetMediaTraceName() + " END  [NEW] avail " + _contentList.Count + " -- added " + ti.TrnData.Count + " @ " + _traceName);
		} // _contentList.Count > 0
	 }

		//***********************************************
		public void SendFrame(Object refObject, TransactionItem.sendData sendFunction, NMSFrame nmsFrame) {
			List<byte> data = new List<byte>();
			nmsFrame.GetData(data);
			// A request's own send function wins over the default one; if neither is set, the
			// frame is not sent.
			if(sendFunction != null) {
				sendFunction(refObject, data);
			} else if(_defaultSendFunc != null) {
				_defaultSendFunc(refObject, data);
			}
		}

		#region Handling the NMS REQUESTS


		//***********************************************
		public NMSResponse HandleNMSRequest(NMSRequest request, bool waitForReply) {
			string logtxt = "";

			// Resetting per-request state under the lock keeps a concurrent receive from mixing
			// old bytes or replies into the new request.
			_recvMutex.WaitOne();
			// Flush just the bytes, NMS protocol is framed..
			_receivedDataBuffer.Clear();
			_diagCountReq++;
			Trace.Debug(" ");
			_replies.Clear();
			_req = request;
			_timeRef = _req;

			// Each request gets a fresh ID, which DoesReqIdMatch later uses to match replies.
			_req.SetRequestId(_nmsReqId.GetAndIncrement());
			// Use Local Timeout
			if(_req.TimeoutMs <= 0) {
				_req.TimeoutMs = _cfgTrnTimeoutMs;
			}
			_recvMutex.ReleaseMutex();

			string tempStr = "";
			if(request.IsProtocolInternal) {
				tempStr = "(Internal)";
			}
            Trace.Msg("ProtNms.HREQ v " + GetMediaTraceName() + " #"+request.GetWorkQueueId() + " " + NMSFrameUtil.toString(_req.GetContent()) + "       |||||  " + _diagCountReq + "  |||||   " + tempStr);

			BinaryDataAtom dataAtom = null;
			int savedTimeout = 0;
			#region _req.TrnData.Count
			if(_req.TrnData.Count == 1) {
				dataAtom = _req.TrnData.GetAt(0);
				if(dataAtom.ArrIdx >= 0) {
					int rIdx = dataAtom.ArrIdx;
				}
			}
			// The request's timeout is saved, so a per-atom override applies only to this exchange
			// and is restored afterwards.
			savedTimeout = _req.TimeoutMs;
			// The override is accepted only strictly between 0 and 600000 ms: 15000 applies, while
			// 0 or 900000 is ignored.
			if(dataAtom != null && dataAtom.TrnTimeoutMs > 0 && dataAtom.TrnTimeoutMs < (1000 * 60 * 10)) {
				_req.TimeoutMs = dataAtom.TrnTimeoutMs;
			}
			#endregion

			
			// Selecting before sending makes sure the first reply goes to the right handler.
			_requestHandler = NMSRequestHandlers.SelectHandler(ref dataAtom, _req.GetFrame().Content, ref logtxt);
			// Delegate equality compares target and method, so this holds for any handler other
			// than RejectionHandler.
			if(_requestHandler != new NMSRequestHandlers.requestHandler(NMSRequestHandlers.RejectionHandler)) {
				if (waitForReply) {
					ArmReplyWait(_req.TimeoutMs);
				}
				SendFrame(_req, _req.GetSendFunction(), _req.GetFrame());
				if (waitForReply) {
					// Blocks until a handler, FinishInternalStep or OnTimeout clears _waitingResp;
					// without waiting, the call returns right after sending.
					WaitForReply();
				}
			} else {
				if(logtxt.Length < 1) {
					logtxt = "rejected - no handler";
				}
				FinishCurrent(false, logtxt);
			}

			_req.TimeoutMs = savedTimeout;
			NMSResponse res = (NMSResponse) _req.GetResponse();
 
            // Not a likely situation, at all
			if(res == null) {
				// When nothing has created a response yet, an empty one is built and marked failed
				// and invalid, so callers always get a response object.
				_req.CreateResponse(null);
				_req.AddrFromAsString = _req.GetSourceDevice().ToString();
				_req.AddrToAsString = _req.GetDestinationDevice().ToString();
                res = (NMSResponse) _req.GetResponse();
				_req.DoneOK = false;
				res.DoneOK = false;
				res.Valid = false;
			}

			res.SetWorkQueueId(request.GetWorkQueueId());
			return(res);
		}

		//***********************************************
		// before the request is sent: an answer that comes at once finds the request waiting
		private void ArmReplyWait(int timeOutMs) {
			expected_count = 0;
			got_values = 0;

			_aTimer.Interval = timeOutMs;            
			_waitingResp = true;
			_aTimer.Enabled = true;
		}

		/// <summary>
		/// Polls every 5 ms with no limit of its own; only the timer or a handler ends it. Once a
		/// second it marks upstream activity, so the long wait still counts as seen.
		/// </summary>
		private void WaitForReply() {
			DateTime t0 = DateTime.Now, now = t0;
			while(_waitingResp) {
				Thread.Sleep(5);
				now = DateTime.Now;

				int deltaMs = (int) now.Subtract(t0).TotalMilliseconds;

				// 1s
				if(deltaMs > 999) {
					t0 = now;
					MarkUpStreamEventSeen();
				}
			}
		}

		//***********************************************
		private void OnTimeout(object source, ElapsedEventArgs e) {
			// There may be a normal situation when several data frames must be processed
			// Handler knows this, as the timeout should not occur in this situation
			if(_requestHandler == new NMSRequestHandlers.requestHandler(NMSRequestHandlers.ArrayGetAllHandler) && _replies.Count > 0) {
				// An ArrayGetAllHandler run has no end marker, so a timeout after at least one
				// reply counts as success.
				Trace.Warn("ProtNms.OnTmo( ) - ArrayGetAllHndlr ending via tmo");
				FinishCurrent(true, "");
			} else {
                Trace.Warn("ProtNms.OnTmo( ) TIMEOUT " + _traceName + " tmoMs=" + _req.TimeoutMs);
				FinishCurrent(false, "timeout");
			}
			// The timer is disabled here as well, so it fires once per armed request.
			Timer lt = (Timer)source;
			lt.Enabled = false;
		}

		//***********************************************
		private void Fix4273(NMSContent inc) {
			// Checks reply addresses against the request: an ACK should carry the request's own
			// From and To, and a VALUE or ERROR the mirrored pair. When they differ and the peer
			// left the address zero (To for an ACK, From for a VALUE or ERROR), the mismatch is
			// traced. Only if the original text transaction's protocol options contain x4273 are
			// the addresses rewritten from the request. Other frame types pass through unchanged.
			NMSContent req = _req.GetContent();
			TextTransactionItem orig = _req.GetOriginalTextTransaction();
			bool needsFix = false;
			if(orig != null && orig.Content.protopts.IndexOf("x4273") >= 0) {
				needsFix = true;
			}
			bool prohint = inc.Command.Type == NMSCommand.commandType.ERROR || inc.Command.Type == NMSCommand.commandType.VALUE;
			bool prohint2 = inc.Command.Type == NMSCommand.commandType.ACK;
			string tai = "REQ " + req.From.ToSubUnitString() + " > " + req.To.ToSubUnitString() + " INC " + inc.From.ToSubUnitString() + " > " + inc.To.ToSubUnitString();
			string pre = " (Not fixing)";
			if(needsFix) {
				pre = " (Fixing)";
			}

			if(prohint2) {
				if(inc.To.Equals(req.To) == false || inc.From.Equals(req.From) == false) {
					if((ushort) inc.To == 0) {
						Trace.Warning("ProtNms.Fix4273 " + GetMediaTraceName() + " ACK: Addresses !same  " + pre + "  " + tai);
						if(needsFix) {
							inc.From = req.From;
							inc.To = req.To;
						}
					}
				}
			}
			
			if(prohint) {
				if(inc.To.Equals(req.From) == false || inc.From.Equals(req.To) == false) {
					if((ushort) inc.From == 0) {
                        Trace.Warning("ProtNms.Fix4273 " + GetMediaTraceName() + " VALUE/ERR: Addresses !mirrored " + pre + "  " + tai);
						if(needsFix) {
							inc.From = req.To;
							inc.To = req.From;
						}
					}
				}
			}
		}
		//***********************************************
		private bool DoesReqIdMatch(NMSContent incoming) {
			// A VALUE or ERROR must carry the response ID derived from the request ID; an ACK may
			// carry either the request ID or the response ID.
			ushort reqID = _req.GetContent().RoutingData.RequestID;
			ushort respID = NMSRequestID.GetResponse(reqID);
			ushort reqIDr = incoming.RoutingData.RequestID;
			bool ret = false;
			bool resp1 = incoming.Command.Type == NMSCommand.commandType.ERROR || incoming.Command.Type == NMSCommand.commandType.VALUE;
			bool ack1 = incoming.Command.Type == NMSCommand.commandType.ACK;
			bool ord = reqIDr == respID;
			bool ack = reqIDr == reqID || reqIDr == respID;
			// && binds tighter than ||, so this reads as (response ID and VALUE/ERROR) or (either
			// ID and ACK).
			ret = ord == true && resp1 != false || ack == true && ack1 == true;

			if(ret == false) {
				if(ack1) {
					Trace.Warn("ProtNms.DoesReqIdMatch() WARNING expctd ACK id x" + reqID.ToString("X2") + " rcvd: x" + reqIDr.ToString("X2") + " " + _traceName);
				} else {
					Trace.Warn("ProtNms.DoesReqIdMatch() WARNING expctd RES id x" + respID.ToString("X2") + " rcvd: x" + reqIDr.ToString("X2") + " errmode=" + _cfgErrorFrameHandleMode + " " + _traceName);
				}
				// In errmode 0, a VALUE or ERROR whose ID is off by at most one is still accepted:
				// with response ID 0x10, 0x0F and 0x11 pass, but 0x12 does not. ACKs never get
				// this tolerance.
				if(_cfgErrorFrameHandleMode == 0 && ack1 == false) {
					if(respID >= reqIDr) {
						if((respID - reqIDr) < 2) { //6/2013 
							ret = true;
						}
					} else {
						if((reqIDr - respID) < 2) { //6/2013
							ret = true;
						}
					}
				}
			} // false response
			return(ret);
		}

		//***********************************************
		private void FinishInternalStep(bool success, string optErrorText) {
			// Ends the wait like FinishCurrent, but without address setup, conversion or callback;
			// it is used when the array-count reply carried fewer than two bytes.
			string log = "ProtNms.FinishIntStep: Success=" + success + " ErrText=\"" + optErrorText + "\" " + _traceName  + " tmoMs="  + _req.TimeoutMs;



			
			if(success == false) {
                Trace.Warn(log);
			} else {
                Trace.Debug(log);
			}

			_req.CreateResponse(_replies);
			_req.DoneOK = success;
			Response tr = _req.GetResponse();
			if(tr != null) {
				tr.DoneOK = success;
				tr.Valid = success;
				tr.OptErrorText = optErrorText;
			}


			// Clearing the flag releases WaitForReply, and stopping the timer keeps OnTimeout from
			// ending the request a second time.
			_waitingResp = false;
			_aTimer.Enabled = false;
			MarkUpStreamEventSeen();
		}

		private void Fix5116() {

		}
		//***********************************************
		/** 
		 * Notice: The following function is a "last operation" to be done with request
		 * "set per protocol instruction". There is NO operations following after this. This is why the
		 * handler methods does not have closing return lines.
		 */
		private void FinishCurrent(bool success, string optErrorText) {
			// Builds the response from _replies and sets the success flags. For non-internal
			// requests it also converts the replies to data atoms and raises the RECEIVE_TRN_ITEM
			// callback. Only then does it release the waiting sender, which resumes and reads _req
			// as soon as _waitingResp is cleared.
			bool internalOpNow = _req.IsProtocolInternal;

			string optTxt = "++OK++ ";
			bool _doneOK = success;
			if(!success) {
				optTxt = "--FAIL-- Err=\"" + optErrorText + "\" ";
			}
			string rr = "ProtNms.FnCr * " + GetMediaTraceName() + " #" + _req.GetWorkQueueId() + " R=" + _replies.Count + "  " + optTxt + " tmoMs=" + _req.TimeoutMs;
			if(!success) {
                Trace.Warn(rr);
			} else {
                Trace.Debug(rr);
			}

			#region Special case / 5116 Workaround

			BinaryDataAtom currBDA = null;

			// Only single-atom requests are checked. When the atom's item options contain nrok and
			// the failure text mentions timeout, the request is reported as OK, while the text
			// stays in OptErrorText.
			if(_req.TrnData.Count == 1) {
				currBDA = _req.TrnData.GetAt(0);
				if(currBDA.ItemOp != null && currBDA.ItemOp.IndexOf("nrok") >= 0 && optErrorText.ToLower().IndexOf("timeout") >= 0) {
					Fix5116();
					Trace.Warn("ProtNms.FnCr *  " + GetMediaTraceName() + " #" + _req.GetWorkQueueId() + " 2016-01-08 No RESP, but \"OK\" since 'iopt':'nrok'");
					_doneOK = true;
				}
            }
			#endregion
			
			_req.CreateResponse(_replies);


			
			_req.AddrFromAsString = _req.GetSourceDevice().ToSubUnitString();
			_req.AddrToAsString = _req.GetDestinationDevice().ToSubUnitString();
			Response tr = _req.GetResponse();


			
			_req.DoneOK = _doneOK;
			tr.DoneOK = _doneOK;
			tr.Valid = _doneOK;
			tr.OptErrorText = optErrorText;

			// Internal requests only release the waiter; their replies are neither converted nor
			// reported.
			if(internalOpNow == false) {
				// This is the one which requires a CONVERSION!
				NmsContentsToStdTrnItem(true, ((NMSResponse) tr).GetResponses(), tr, success, optErrorText);

				MakeCallBack(IProtocol.cbType.RECEIVE_TRN_ITEM, tr);
			}

			_waitingResp = false;
			_aTimer.Enabled = false;
			MarkUpStreamEventSeen();
		}

		//***********************************************
		/// <summary>
		/// No exceptions thrown anywhere
		/// </summary>
		/// <param name="content"></param>
		/// <returns></returns>
		private bool IsUpStreamRequest(ref NMSContent content) {
			// GETVAL, SETVAL and MULTI from the peer are requests to this side; every other type
			// is treated as a reply.
			switch(content.Command.Type) {
				case NMSCommand.commandType.GETVAL:
					return(true);
				case NMSCommand.commandType.MULTI:
					return(true);
				case NMSCommand.commandType.SETVAL:
					return(true);
			}
			
			return(false);
		}
		//***********************************************
		private void AuxBargAboutValueMsgIn(ref NMSContent cont) {
			// Counts incoming VALUE frames for tracing only.
			if(cont.Command.Type == NMSCommand.commandType.VALUE) {
				_diagCountValue++;
                Trace.Debug("============== " + _diagCountValue + " ==========================================================================");
			}
		}

		//***********************************************
		private void HandleReceivedFrame(NMSContent incoming) {
			// Replies are used only while a request is waiting and its ID matches; anything else
			// is traced and dropped. Address checking runs before the reply reaches
			// HandleResponse.
			if(IsUpStreamRequest(ref incoming) == false) {
				if(_req != null && _waitingResp && DoesReqIdMatch(incoming)) {
					Fix4273(incoming);
					Trace.Msg("ProtNms.HRF  ^ " + GetMediaTraceName() + " #" + _req.GetWorkQueueId() + " " + NMSFrameUtil.toString(incoming));
					AuxBargAboutValueMsgIn(ref incoming);
					HandleResponse(incoming);
				} else {
                    Trace.Error("ProtNms.HRF  ^ " + GetMediaTraceName() + " #---- " + NMSFrameUtil.toString(incoming) + " !UPSTREAM, !REQ-ID match");
					AuxBargAboutValueMsgIn(ref incoming);
				}
			} else {
                Trace.Debug("ProtNms.HRF  ^ " + GetMediaTraceName() + " #---- UPSTREAM msg in ");
                AuxBargAboutValueMsgIn(ref incoming);
                HandleNMSHostFunction(incoming);
			}
		}

		//***********************************************
		private void HandleNMSHostFunction(NMSContent incoming) {

            // Serves a request from the peer. It builds a transaction item for a VALUE, SETVAL or
            // GETVAL, sends an ACK_OK back along the reversed route for every frame type, then
            // converts the content and reports it through the callback. A MULTI frame is
            // acknowledged but not reported.
            Trace.Debug("ProtNms.HdleNMSHstFunc: ^ " + GetMediaTraceName() + " UPSTREAM REQ - 'NMS Host' functionality");

			TransactionItem nmsHostRequest = null;

			#region NMSCommandValue
			if(incoming.Command is NMSCommandValue) {
                Trace.Debug("ProtNms.HdleNMSHstFunc: ^ " + GetMediaTraceName() + " orphan-handled VALUE-message");
				NMSRequest nmsHostRequestR = new NMSRequest();
				nmsHostRequest = new NMSResponse(nmsHostRequestR, incoming);
			#endregion
			#region NMSCommandSetVal	
			} else if(incoming.Command is NMSCommandSetVal || incoming.Command is NMSCommandGetVal) {
						nmsHostRequest = NMSRequest.CreateFromContent(incoming);
			#endregion
			}
			// The ACK echoes the incoming command type and is sent before any conversion, so the
			// peer gets an answer even when no item is built.
			NMSCommandAck ack = new NMSCommandAck(incoming.Command.Type, NMSCommand.ackType.ACK_OK);
			NMSRoutingData routeData = new NMSRoutingData(incoming.RoutingData);
			routeData.Reverse();

			NMSContent resp = new NMSContent(routeData, ack);
			NMSFrame frame = new NMSFrame(resp);

            Trace.Debug("ProtNms.HdleNMSHstFunc: ^ " + GetMediaTraceName() + " - sending autonomous ACK frame");


			// No explicit send function is given, so the default one is used, and the frame itself
			// is passed as the reference object.
			SendFrame(frame, null, frame);
			if(nmsHostRequest == null) {
				return;
			}
			nmsHostRequest.AddrFromAsString = incoming.RoutingData.Source.ToString();
			nmsHostRequest.AddrToAsString = incoming.RoutingData.Destination.ToString();

			// The single content goes through the shared conversion in a one-item list that is
			// emptied right after.
			_upstreamContent.Add(incoming);
			NmsContentsToStdTrnItem(false, _upstreamContent, nmsHostRequest, true, "");
			_upstreamContent.Clear();

			if(nmsHostRequest != null) {
				MakeCallBack(IProtocol.cbType.RECEIVE_TRN_ITEM, nmsHostRequest);
				MarkUpStreamEventSeen();
			}
				
			return;
		}

		#endregion

		#endregion IProtocol Members
	}
	///////////////////////////////////////////////
}
