/*
 * Tracks in-flight NMS request contexts and routes incoming device messages to them.
 * NmsTrnContexts keeps a list of NorviniaNmsContext objects guarded by one Mutex. A context is
 * registered when a request is made, and PushToTrnContext matches each incoming ACK, VALUE or
 * ERROR to a context by request ID and calls its HandleResponse. Each context can remove itself
 * through the ContexDispose callback it receives on creation. NMSRequestHandlers chooses, per
 * request, the handler delegate that interprets responses: counting array items and queuing
 * per-index GETs, collecting a GET-ALL stream, doing nothing, or finishing on the first value or
 * error. Handlers pass data to the client through ctx.AddReply and end a step through
 * ctx.FinishCurrent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Threading;

using Norvinia.Diagnostics;
using Norvinia.Conversions;
using Norvinia.Data.Nms1;
using Dynamics = Norvinia.Data.Nms1.Dynamics;
using Norvinia.Configuration;

using PROTOCOL=Norvinia.Protocol.Nmsg1v2;
using DRIVER=Norvinia.Protocol.Nmsg1v2;
using NMSValueID=Norvinia.Data.Nms1.NMSValueID;

using Norvinia.Protocol.Nmsg1v2;
using Norvinia.Protocol.Transaction;

namespace Norvinia.Protocol
{
    /// <summary>
    /// Registry of open request contexts shared between threads. Every public method except
    /// _unprotectedIterator takes _datamutex around its list access; _unprotectedIterator and
    /// __get_context expect the caller to already hold it.
    /// </summary>
    public class NmsTrnContexts
    {

        /// <summary>
        /// Match callback for _unprotectedIterator: return 0 to select the context at the given
        /// position, any other value to skip it.
        /// </summary>
        public delegate int ctxCompareDel(NorviniaNmsContext ctx, int index);

        protected List<NorviniaNmsContext> _transactions = new List<NorviniaNmsContext>();
        /// <summary>
        /// System.Threading.Mutex is re-entrant for its owning thread, so code on a thread that
        /// already holds it can call DeleteByReqId again without deadlocking; it must be released
        /// as many times as it was acquired, by that same thread.
        /// </summary>
        protected Mutex _datamutex = new Mutex();
        /// <summary>
        /// Returns the list size right after adding, which is the new context's 1-based position at
        /// that moment, e.g. 3 when two contexts were already registered; later removals shift
        /// positions, so the value is not a stable handle.
        /// </summary>
        public int Add( NorviniaNmsContext ctx )
        {
            _datamutex.WaitOne();
            _transactions.Add(ctx);
            int idx = _transactions.Count;
            _datamutex.ReleaseMutex();

            return idx;
        }

        /// <summary>
        /// Creates a context bound to ContexDispose so that it can later remove itself by request
        /// ID, registers it, and reports the resulting list size through count.
        /// </summary>
        public NorviniaNmsContext Add(ProtocolNMS proto, NMSRequest req, ushort reqId, out int count)
        {
            NorviniaNmsContext ret = new NorviniaNmsContext(this.ContexDispose, proto, req, reqId);
                       
            count = Add(ret);
            return ret;

        }



        /// <summary>
        /// Aborts only one context, the one waiting for a response; if several are waiting, the
        /// last in list order is chosen because the iterator keeps its last match.
        /// </summary>
        public void AbortTransaction( string reason )
        {

            int idx = 0;


            Trace.Debug( "=========================== Aborting TRN for registered Context(s) ===========================" );
            Trace.Debug( "Currently Registered Context(s): " + Count().ToString() + " could not process request. Aborting transaction ! Reason was: " + reason ); 
            Trace.Debug( "==============================================================================================" );
    
            _datamutex.WaitOne();
            NorviniaNmsContext ctx = this._unprotectedIterator( (c,index) =>
            {
                if ( c._waitingResp )
                {
                    return 0;
                }
                else return -1;
                
            }, false, out idx );

            if ( ctx != null ) 
            {
                Trace.Debug( "============================================================" );
                Trace.Debug( "Aborting the transaction because of: " + reason); 
                Trace.Debug( "============================================================" );
            }
            else
            {
                Trace.Debug( "================================"); 
                Trace.Debug( "Transaction not found !"); 
                Trace.Debug( "Because of " + reason);
                Trace.Debug( "==============================="); 
            }
            _datamutex.ReleaseMutex();

            // The context's own AbortTransaction runs after the mutex is released, so the list
            // lock is not held while the context does its work.
            if ( ctx != null )
            {
                ctx.AbortTransaction( reason );
            }
        }

        /// <summary>
        /// Snapshot taken under the mutex; it can be stale as soon as it returns.
        /// </summary>
        public int Count()
        {
            _datamutex.WaitOne();
            int ret = _transactions.Count;
            _datamutex.ReleaseMutex();


            return ret;
        }


        /// <summary>
        /// Scans without locking, so the caller must hold _datamutex. Returns the matching context
        /// and its position, or null with index -1; with remove set, the match is also taken out of
        /// the list.
        /// </summary>
        public NorviniaNmsContext _unprotectedIterator( ctxCompareDel compareCb, bool remove, out int index )
        {
            int index1 = 0;
            int foundIndex = -1;
            NorviniaNmsContext ret = null;

            index = -1;
            // Every element is visited with no early exit, and a later match overwrites an earlier
            // one. Example: request IDs [0x10, 0x20, 0x10] searched for 0x10 return the third
            // context and index 2.
            _transactions.ForEach(
                ( ctx ) =>
                {
                    if ( compareCb( ctx, index1 ) == 0 )
                    {
                        ret = ctx;
                        foundIndex = index1;
                    }
                    index1++;
                });
            index = foundIndex;

            // Removal happens only after ForEach has finished, because changing a List<T> while
            // its ForEach runs makes it throw.
            if ( remove && index > -1 )
            {
                _transactions.RemoveAt( index );
            }

            return ret;
        }

        /// <summary>
        /// Looks up a context by _nmsReqId without locking or removing it; the caller must hold
        /// _datamutex, and index is -1 when nothing matches.
        /// </summary>
        private NorviniaNmsContext __get_context( ushort reqId, out int index )
        {
            int localIndex = -1;
            index = -1;
            NorviniaNmsContext ret = this._unprotectedIterator( (c,ind) =>
            {
                if ( c._nmsReqId == reqId )
                {
                    return 0;
                }
                else return -1;
                
            }, false, out localIndex );
            index = localIndex;

            return ret;

        }

        /// <summary>
        /// Finds and removes the context with this request ID under the mutex; returns null with
        /// found false when no context has that ID.
        /// </summary>
        public NorviniaNmsContext DeleteByReqId( ushort reqId, out bool found )
        {
            _datamutex.WaitOne();
            
            int index = -1;
            found = false;
            // A local flag is needed because C# lambdas cannot capture out parameters; it is
            // copied into found after the scan.
            bool _found = false;

            NorviniaNmsContext ret = this._unprotectedIterator( (c,ind) =>
            {
                if ( c._nmsReqId == reqId )
                {
                    _found = true;
                    return 0;
                }
                else return -1;
                
            }, true, out index );

            found = _found;

            _datamutex.ReleaseMutex();

            return ret;
        }

        /// <summary>
        /// Lookup that leaves the context registered; GetByReqId is the removing variant.
        /// </summary>
        public NorviniaNmsContext FindByReqId( ushort reqId )
        {

            int localIndex = -1;
            _datamutex.WaitOne();
            NorviniaNmsContext ret = this.__get_context(reqId, out localIndex);
            _datamutex.ReleaseMutex();

            return ret;
        }

        /// <summary>
        /// Same lookup as FindByReqId but also removes the match, like DeleteByReqId without the
        /// found flag.
        /// </summary>
        public NorviniaNmsContext GetByReqId( ushort reqId )
        {

            int localIndex = -1;
            _datamutex.WaitOne();
            NorviniaNmsContext ret = this.__get_context(reqId, out localIndex);

            if ( localIndex > -1 ) 
            {
                _transactions.RemoveAt(localIndex);
            }
            _datamutex.ReleaseMutex();

            return ret;
        }

        /// <summary>
        /// Delivers one incoming message to its waiting context and reports whether it was handed
        /// over. Returns false when no context matches, or when a VALUE or ERROR names a different
        /// value ID than the request and NmsConsts does not list that ID as an abnormal response.
        /// </summary>
        public bool PushToTrnContext( NMSContent incoming )
        {
            ushort incomingReqID = incoming.RoutingData.RequestID;
            // ERROR and VALUE both count as responses, while ACK is matched separately against
            // expectedAckReqId; any other command type matches no context at all.
            bool isResponse = incoming.Command.Type == NMSCommand.commandType.ERROR || 
                              incoming.Command.Type == NMSCommand.commandType.VALUE;
            bool isClientAck = incoming.Command.Type == NMSCommand.commandType.ACK;
            int index = -1;
            bool foundCtx = false;
            _datamutex.WaitOne();
            NorviniaNmsContext ctx = null;
            try
            {
            ctx = this._unprotectedIterator( (c,ind) =>
            {
                // Per context, an ACK matches by expectedAckReqId and a response by
                // expectedResponseReqId, then falls back to the context's own _nmsReqId with a
                // warning; as in every scan, the last matching context in the list wins.
                if ( isClientAck && incomingReqID == c.expectedAckReqId )
                {
                    return 0;
                }
                else if ( isResponse && incomingReqID == c.expectedResponseReqId )
                {
                    return 0;
                }
                else if ( isResponse )
                {
                    if ( incomingReqID == c.expectedResponseReqId )
                    {
                        return 0;
                    }
                    else if ( incomingReqID == c._nmsReqId )
                    {
                        Trace.Warn( "Matching dev ack response to context NMS REQ  ID:'" + c._nmsReqId.ToString( "X4" ) + "' instead of client request ID '" + c.expectedResponseReqId.ToString( "X4" ) + "' redirecting response to : '" + incomingReqID.ToString( "X4" ) + "'");
                        return 0;
                    }
                }


                return -1;
                
            }, false, out index );



            if ( ctx != null )
            {
                foundCtx = true;
                if ( isResponse )  
                {
                    NMSValueID valueId = (NMSValueID)(ushort) 0;
                    NMSValueID tmpValueId = (NMSValueID)(ushort) 0;
                    // If reading either value ID throws, both fall back to the value converted
                    // from 0 instead of letting the exception escape.
                    try
                    {
                        valueId = ctx._req.GetValueId();
                        tmpValueId = incoming.Command.GetNmsId();
                    }
                    catch ( Exception exc )
                    {
                        valueId = (NMSValueID)(ushort) 0;
                        tmpValueId = (NMSValueID)(ushort) 0;
                    }

                    
                    // A mismatched value ID rejects the response (foundCtx false, so
                    // HandleResponse is skipped) unless NmsConsts lists the requested ID as an
                    // abnormal response. The warning depends on a separate NmsConsts list, so a
                    // mismatch can log an error, a warning, both or neither.
                    if ( valueId != null && tmpValueId != null && valueId != tmpValueId )
                    {
                        if ( !NmsConsts.IsAbnormalValueResponse(valueId.ToDottedString()) )
                        {
                           Trace.Error( "NmsTrn.Add() dbg 1 - got NMSValueID answer != request: GET " + valueId.ToDottedString() + " response " + tmpValueId.ToDottedString());
                           foundCtx = false;
                        } 
                        
                        if ( !NmsConsts.DoNotEmitWarnOrErrorOfResId( valueId.ToDottedString() ) )
                        {
                            Trace.Warn( "NmsTrn.Add() dbg 2 - got NMSValueID answer != request: GET " + valueId.ToDottedString() + " response " + tmpValueId.ToDottedString());
                        }
                    } 
                    
                }


                if ( foundCtx )
                {
                    // HandleResponse runs while _datamutex is still held; the finally block
                    // releases it even if the handler throws.
                    ctx.HandleResponse( incoming );
                }

            }
            }
            finally
            {
                _datamutex.ReleaseMutex();
            }

            if ( ctx == null )
            {
                if ( isClientAck ) 
                {
                    Trace.Warn( "Trn.Add Dbg 3 - clientAckReqID '" + incomingReqID.ToString("X4") + "' no matching request for it !" );
                }
                else if ( isResponse ) 
                {
                    Trace.Warn( "Trn.Add Dbg 4 - incoming ack/response reqid: '" + incomingReqID.ToString("X4") + "' there is a match in the list but items wer meant probably for a differnt device that issued command and we are listening on the same protcol - ignore for now" );
                }
          
            
            }

 
            // True only when a context was found and its HandleResponse was called.
            return foundCtx;               
        }

        /// <summary>
        /// Callback given to every context at creation. It removes the context by request ID
        /// through DeleteByReqId, which takes the mutex itself, re-entrantly if this thread already
        /// holds it. The size it logs is read after the removal.
        /// </summary>
        protected void ContexDispose( NorviniaNmsContext ctx, ushort nmsReqId )
        {
            Trace.Debug( "Dispose request for trn ctx ReqId: " + nmsReqId.ToString("X4") + " DEBUG // IMPORTANT INFO: caller should hold the mutex ! Is deleting from ctx manager ... // DEBUG IMPORTANT" );

            bool found = false;
            DeleteByReqId( nmsReqId, out found );
            int iSize = _transactions.Count;
            Trace.Debug("CTX MGR - screening of TRN list !!! searching for ctx reqId " + nmsReqId.ToString("X4") + " deleted ? " + found.ToString() + ", list size: " + iSize.ToString() + " DEBUG");

        }

    }




    public static class NMSRequestHandlers
    {
        public delegate void requestHandler( ProtocolNMS proto, NorviniaNmsContext ctx, NMSContent received  );




        /// <summary>
        /// Order of choice: a "//WaitNoReply" marker in bda.ItemOp overrides everything; otherwise
        /// any of the three item-count protocol options selects GetArrayCountFirstHandler;
        /// otherwise a SETVAL whose value ID prints as "007e+(-1)" gets GetAllHandler; everything
        /// else gets DefaultHandler. A null bda counts as ProtoOpt.None.
        /// </summary>
        public static requestHandler SelectHandler( ref BinaryDataAtom bda, NMSContent cont, ref string errMsg )
        {
            requestHandler h = null;
            NmsConsts.ProtoOpt protoOpt = NmsConsts.ProtoOpt.None;
            if ( bda != null )
            {
                protoOpt = (NmsConsts.ProtoOpt) bda.ProtoOpt;
            }

            switch ( protoOpt )
            {
                case NmsConsts.ProtoOpt.GetItemCountForGet1By1:
                    h = GetArrayCountFirstHandler;
                    break;
                case NmsConsts.ProtoOpt.GetItemCountForDelete1By1:
                    h = GetArrayCountFirstHandler;
                    break;
                case NmsConsts.ProtoOpt.GetItemCount:
                    h = GetArrayCountFirstHandler;
                    break;
                case NmsConsts.ProtoOpt.None:
                default:
                    //do nothing
                    break;
            }

            // Checked after the ProtoOpt switch, so it replaces a count handler as well.
            if ( bda != null && bda.ItemOp != null && bda.ItemOp.IndexOf( "//WaitNoReply" ) > -1 )
            {
                h = WaitNoReplyHandler;
            }

            if ( h == null ) //handler has not been set explicitely by some request option
            {
                h = DefaultHandler;
                switch ( cont.Command.Type )
                {
                    case NMSCommand.commandType.GETVAL:
                    {
                        NMSCommandGetVal gv = (NMSCommandGetVal) cont.Command; 
                        h = DefaultHandler;
                        break;
                    }

                    case NMSCommand.commandType.SETVAL:
                    {
                        NMSCommandSetVal sv = (NMSCommandSetVal) cont.Command;

                        if ( sv.NMSValueID.ToDottedString() == "007e+(-1)" )
                        {
                            h = GetAllHandler;
                        }

                        break;
                    }

                    default:
                        h = DefaultHandler;
                        break;
                }
            }

            return h;
        }


        /// <summary>
        /// Handles a request whose first VALUE carries the item count of a collection. That first
        /// value is passed to the client and finishes the current step; with GetItemCountForGet1By1
        /// it also queues one GET per index. Later values are only added as replies, and an ERROR
        /// fails the step with its code and text.
        /// </summary>
        public static void GetArrayCountFirstHandler( ProtocolNMS proto, NorviniaNmsContext ctx, NMSContent response  )
        {
            NMSCommandValue nmsVal = null;

            bool isValue = response.Command.Type == NMSCommand.commandType.VALUE;
            bool isErr = response.Command.Type == NMSCommand.commandType.ERROR;
            bool exitParse = false;


            string methodMarker = "GetArrayCountFirstHandler() ";
            Norvinia.Diagnostics.Trace.Debug(  methodMarker + proto.GetTraceName() ); 

            BinaryDataAtom bdar = ctx._req.GetSingleBDA();

            // Copies the request's protocol option, its parameter and its array index onto the
            // response; this is skipped when the request has no single BDA.
            if ( bdar != null ) 
            {
                response.ProtoOpt = bdar.ProtoOpt;
                response.ProtoOptPar = bdar.ProtoOptPar;
                response.ArrIdx = bdar.ArrIdx;
            }

            if ( isValue )
            {
                nmsVal = (NMSCommandValue) (response.Command);
                ctx.got_values++;

                // got_values reaches 1 only on the first VALUE for this context, which is the one
                // holding the count.
                if ( ctx.got_values == 1 ) //we know the COUNT
                {
                    ushort tmp = 0;
                    Norvinia.Diagnostics.Trace.Debug( methodMarker + proto.GetTraceName() + " got_value count = 1, nms value item bytes = : " + nmsVal.ParameterData.Count.ToString() );

                    if ( nmsVal.ParameterData.Count >= 2 ) 
                    {
                        List<byte> ctt_ = nmsVal.GetDataContentListCopy();
                        byte[] debug_ = ctt_.ToArray();
                        Norvinia.Diagnostics.Trace.Debug( "=========================================================" );

						// The count is a big-endian 16-bit value in the first two data bytes, e.g.
						// 0x00 0x05 gives 5 and 0x01 0x02 gives 258; any further bytes are
						// ignored.
						tmp = (ushort)( (debug_[0] << 8) + debug_[1] );
                        Norvinia.Diagnostics.Trace.Debug( methodMarker + " - START COUNT so far : " + tmp.ToString() + " for NMS Device: " + proto.GetTraceName() );
                        Norvinia.Diagnostics.Trace.Debug( methodMarker + " DBG - TODO !!! - echo the response for NmsCount to client: nms value id " + nmsVal.ToString() );
                        NMSContent tmpResponse = response;
                        tmpResponse.ArrIdx = -1;
                        ctx.AddReply( response );
                        // With zero items, clearing bdar skips the sub-requests, and the step is
                        // still finished below.
                        if ( tmp == 0 ) 
                        {
                            Norvinia.Diagnostics.Trace.Debug( methodMarker + "- IMPORTANT - Collections has 0 items, response will = -1 for this GET ALL NMS ITEMS IN COLLECTION  --- " + proto.GetTraceName() );
                            bdar = null;
                        }
                        else //handle >0 count for array having items
                        {
                            TextTransactionItem ttran = ctx._req.GetOriginalTextTransaction();
                            // A non-empty collection raises the original text transaction's
                            // total-to-receive count by one.
                            ttran.IncTotalToReceiveCount( 1 );
                        }
                        exitParse = true;
                    }
                    else
                    {
                        // With fewer than two bytes no count can be read, so bdar is cleared to
                        // skip spawning, yet the step is still finished as successful below.
                        Norvinia.Diagnostics.Trace.Error( methodMarker + " - Collection count - error: got less than 2 bytes of reply !" );
                        bdar = null;
                        exitParse = true;
                    }


                    if ( bdar != null ) 
                    {

                        Norvinia.Diagnostics.Trace.Debug( "!!!UNDER-DOCUMENTED FEATURE or POSSIBLE HIDDEN CAPABILITY of the protocol" );
                        TextTransactionItem ttran = ctx._req.GetOriginalTextTransaction();
                        NmsConsts.ProtoOpt protcolOpt = (NmsConsts.ProtoOpt) bdar.ProtoOpt;
                        // Only GetItemCountForGet1By1 spawns per-index requests; the other two
                        // count options stop after the count reply.
                        if ( protcolOpt == NmsConsts.ProtoOpt.GetItemCountForGet1By1 && tmp > 0  ) 
                        {
                            TransactionDataList tmpListCopy = new TransactionDataList();
                            // Example: a count of 3 queues GETs for ArrIdx 0, 1 and 2, while
                            // IncOrigTextExpectedItemCount runs only for indices 1 and 2, twice in
                            // all.
                            for ( int i = 0; i < tmp; i++ )
                            {
                                tmpListCopy.Clear();
                                // Each sub-request gets its own BDA copy with its index set and
                                // ProtoOpt reset to 0; tmpListCopy is cleared and refilled on each
                                // round.
                                BinaryDataAtom bdar1 = new BinaryDataAtom(bdar);
                                bdar1.ArrIdx = i;
                                bdar1.ProtoOpt = (int)(default(ushort));
                                tmpListCopy.Add( bdar1 );
                                TransactionItem tmpTrn = 
                                    new NMSGetValueRequest( 
                                            ref tmpListCopy ,
                                            (NMSAddress)ctx._req.GetSourceDevice().ToString(),
                                            (NMSAddress)ctx._req.GetDestinationDevice().ToString(),
                                            (NMSValueID)bdar1.DataId
                                         );
                              
                                tmpTrn.CopySpawnedFields( ctx._req );

                                if ( i > 0 ) 
                                {
                                    tmpTrn.IncOrigTextExpectedItemCount(1);
                                }

                                Norvinia.Diagnostics.Trace.Debug( " - Dbg - Collection length = " + i.ToString() + " - Issuing sub-get for " + ctx._req.GetSourceDevice().ToString() + " => " + ctx._req.GetDestinationDevice().ToString());
                                Norvinia.Diagnostics.Trace.Debug( "=========================================================");
                                tmpTrn.IsProtocolInternal = false;

                                // Sub-requests are only queued on the protocol's internal list;
                                // this handler does not send them.
                                proto._InternalTrnList.Add( tmpTrn );

                            }


                        }
                    }

                    // exitParse is set on both paths through the first-value block, so the first
                    // VALUE always finishes the current step as successful.
                    if ( exitParse )
                    {
                        ctx.FinishCurrent( true, "", "", "");
                        return;
                    }
                    else
                    {
                        proto.FinishInternalStep( ctx, true, "" );
                        return;
                    }
                    
                    
                }
                else //pack response record to the counted repsonse context
                {
                     // Values after the first are collected as replies without finishing the step.
                     ctx.AddReply( response ); 
                     return;
                }

            }
            if ( isErr )
            {
                string err = "error occured";
                // The finish message becomes the numeric error code and its text; if the cast or
                // the text lookup throws, the generic message stays.
                try
                {
                    NMSCommandError er = (NMSCommandError) response.Command ;
                    err = ((int)er.ErrorCode).ToString() + " " + er.GetErrorCodeText();
                }
                catch ( Exception exc  ) 
                {
                }

                ctx.FinishCurrent( false, err, "", "" );
            }
        } 


        /// <summary>
        /// Fails the current step whatever the response contains.
        /// </summary>
        public static void RejectionHandler( ProtocolNMS proto, NorviniaNmsContext ctx, NMSContent response  )
        {
            ctx.FinishCurrent( false, "Got incoming nextFrame for rejected message", "", "" );
        }

        /// <summary>
        /// Adds every response as a reply, errors included; only an ERROR finishes the step, so
        /// value records keep the context open.
        /// </summary>
        public static void ArrayGetAllHandler( ProtocolNMS proto, NorviniaNmsContext ctx, NMSContent response  )
        {
            ctx.AddReply( response );

            proto.MarkUpStreamEventSeen();

            bool isError = response.Command.Type == NMSCommand.commandType.ERROR;
            if ( isError ) //error from get all request as first value in the column
            {
                ctx.FinishCurrent( false, "error response", "", ""  );
            }

        }


        /// <summary>
        /// Collects a GET-ALL response stream. Every message is added as a reply, and the step ends
        /// on an ERROR, on the end marker cEnd_id, or once the counted values reach the count
        /// announced by a cCount_id record.
        /// </summary>
        public static void GetAllHandler( ProtocolNMS proto, NorviniaNmsContext ctx, NMSContent response  )
        {
            NMSCommandValue nmsVal = null;

            ctx.AddReply( response );

            bool isValue = response.Command.Type == NMSCommand.commandType.VALUE;
            bool isErr = response.Command.Type == NMSCommand.commandType.ERROR;
            bool exitParse = false;

            string err = "";

            if ( isValue )
            {
                nmsVal = (NMSCommandValue) (response.Command);
                // A first value that echoes the get-all ID cGetAll_id is added as a reply but is
                // neither counted nor able to end the stream.
                if ( ctx.got_values == 0 && nmsVal.ValueID == ProtocolNMS.cGetAll_id )
                {
                    Trace.Debug( "GOT ALL METHOD WITH ID 007e BY SYSTEM COPY... SYSTEM BUG in device CCU ?? it does not send the first record as nms tag 007f" ); 
                    isValue = false;

                }
            }

            if ( isValue )
            {
                ctx.got_values++;


                if ( ctx.got_values == 1 )
                {
                    Trace.Debug( "GOT ALL METHOD - got more values (#" + ctx.got_values.ToString() + ") slave count is known..." );
                }

                proto.MarkUpStreamEventSeen();

                // The count record's first two data bytes become expected_count through
                // ByteConverter.FromNetData; the count record itself has already been counted in
                // got_values.
                if ( nmsVal.ValueID == (NMSValueID) ProtocolNMS.cCount_id )
                {
                    byte[] x = new byte[2];
                    nmsVal.ParameterData.CopyTo( x, 0 );
                    ctx.expected_count = ByteConverter.FromNetData( x );
                    Trace.Info( "GOT ALL METHOD - expected count from unit -is: " + ctx.expected_count.ToString() );
                }

                if ( nmsVal.ValueID == (NMSValueID) ProtocolNMS.cEnd_id )
                {
                    Trace.Debug( "GOT ALL METHOD - got close flag - expected count from unit - is " + ctx.expected_count.ToString() + "  - we got " + ctx.got_values.ToString() );
                }

                if ( ctx.expected_count == ctx.got_values && ctx.expected_count > 0 )
                {
                    Trace.Debug( "GOT ALL METHOD - got last one... as expected..." );
                }

                // Example: the count record comes first (got_values 1, expected_count 3), then two
                // more values bring got_values to 3 and end the stream. An expected_count of 0
                // never ends it by count, only through cEnd_id or an error.
                exitParse = ( (nmsVal.ValueID == (NMSValueID)(ProtocolNMS.cEnd_id)) ||
                              ( ctx.expected_count > 0 && ctx.expected_count == ctx.got_values ) );
            } 

            if ( exitParse || isErr ) 
            {
                if ( isErr )
                {
                    err = "error occured";
                    ctx.FinishCurrent( false, err, "", "" );
                }
                else
                {
                    // exitParse is always true here, so this is a successful finish.
                    ctx.FinishCurrent( exitParse, err, "", "" );
                }

            }

        } //end of GetAll Handler


        /// <summary>
        /// Marks upstream activity and logs, but adds no reply and never calls FinishCurrent, so
        /// this handler does not end the step.
        /// </summary>
        public static void WaitNoReplyHandler( ProtocolNMS proto, NorviniaNmsContext ctx, NMSContent response  )
        {
            proto.MarkUpStreamEventSeen();

            Trace.Debug( "Simple Does nothing Handler - replying with true for " + proto.GetTraceName() );
        }

        /// <summary>
        /// Single-reply handler: a VALUE finishes the step as successful tagged "VAL", and an ERROR
        /// fails it tagged "ERR"; other command types leave it open.
        /// </summary>
        public static void DefaultHandler( ProtocolNMS proto, NorviniaNmsContext ctx, NMSContent response  )
        {
            BinaryDataAtom tmpbda = ctx._req.GetSingleBDA();

            if ( tmpbda != null ) 
            {

                response.ProtoOpt = tmpbda.ProtoOpt;
                response.ProtoOptPar = tmpbda.ProtoOptPar;
                response.ArrIdx = tmpbda.ArrIdx;
            }

            proto.MarkUpStreamEventSeen();
           
            // Replies to protocol-internal requests are not passed on through AddReply, but the
            // step is still finished below.
            if ( ! ctx._req.IsProtocolInternal )
            {
                ctx.AddReply( response );
            }
            else 
            {
                Trace.Debug( proto.GetTraceName() +  " DDBG <ctx save reply> prot internal id: " +  ctx._nmsReqId.ToString("x4") + ", skipping add reply here ");
            }
            
            bool isValue = response.Command.Type == NMSCommand.commandType.VALUE;
            bool isErr = response.Command.Type == NMSCommand.commandType.ERROR;

            if ( isErr )
            {
                NMSCommandError err = (NMSCommandError) response.Command ;
                int errCode = (int)err.ErrorCode;
                string errText = err.GetErrorCodeText();

                // A device error code 0 is reported instead as ERROR_OUT_OF_RANGE; the finish
                // message then holds that enum's numeric value followed by its name.
                if ( errCode == 0 )  //ERROR break not present !!!! (0)
                {
                    Trace.Error( "request->response - ctl unit responded with ERR_BREAK (0) - replay ERROR_OUT_OF_RANGE (6) to client !!!" );
                    errCode = (int) NmsConsts.errCode.ERROR_OUT_OF_RANGE ;
                    errText = NmsConsts.errCode.ERROR_OUT_OF_RANGE.ToString();
                }

                ctx.FinishCurrent( false, errCode.ToString() + " " + errText, "ERR", "" );
                return;
            }

            if ( isValue )
            {
                ctx.FinishCurrent( true, "", "VAL", "" );
            }
        }

    }





}
