/*
 * Decides how response frames for an open transaction are handled and when the transaction ends.
 * SelectResponseHandler picks a callback from the request override's protocol option, and
 * otherwise from the command of the frame passed in. Each handler adds replies to the transaction
 * and calls Complete with success or an error text. HandleGetValueResponse also reads an item
 * count from the first VALUE and can queue one sub-request per item on the link's
 * _InternalTrnList, which ProcessTransaction then sends in the same drain loop.
 */
using System;
using App.Resources;
using App.Contracts;
using App.Messages;
using App.Messages.Requests;

namespace Messaging {
    public static class ResponseHandlers {
        public delegate void ResponseAction(NmsProtocol sh, Transaction sc, Reply nfr);

        /// <summary>
        /// The three item-count options map to HandleGetValueResponse. None, or any option not
        /// listed, falls through to a choice by command. A SETVAL whose data id equals a particular
        /// text gets the get-all handler; everything else gets HandleCommandResponse.
        /// </summary>
        public static ResponseAction SelectResponseHandler(ref RouteOverride ref_po, Reply nfr, ref string errText) {
            ResponseAction rc = null;

            Codes.ProtocolOptionKind ggOpt = Codes.ProtocolOptionKind.None;
            if(ref_po != null) {
                ggOpt = (Codes.ProtocolOptionKind)ref_po.ProtoOpt;
            }

            switch (ggOpt) {
                case Codes.ProtocolOptionKind.GetItemCountForGet1By1:
                    rc = new ResponseAction(HandleGetValueResponse);
                break;
                case Codes.ProtocolOptionKind.GetItemCountForDelete1By1:
                    rc = new ResponseAction(HandleGetValueResponse);
                break;
                case Codes.ProtocolOptionKind.GetItemCount:
                    rc = new ResponseAction(HandleGetValueResponse);
                break;
                case Codes.ProtocolOptionKind.None:
                break;
            }

            if (rc == null) {
                rc = new ResponseAction(HandleCommandResponse);
                
                switch (nfr.GetMessage().Command()) {
                    case Message.CommandType.GETVAL:
                        rc = new ResponseAction(HandleCommandResponse);
                    break;
                    case Message.CommandType.SETVAL:
                        SetValueMessage sf = (SetValueMessage)nfr.GetMessage();
                        if (sf.Command().ToIdString() == StringTable.StringAt471()) {
                            rc = new ResponseAction(HandleGetAllResponse);
                        }
                    break;
                    default:
                        rc = new ResponseAction(HandleCommandResponse);
                    break;
                }
            }
            return rc;
        }

        public static void HandleGetValueResponse(NmsProtocol o, Transaction rc, Reply nfr) {
            ValueMessage f3 = null;

            bool cVALUE = (nfr.GetMessage().Command() == Message.CommandType.VALUE);
            bool cERROR = (nfr.GetMessage().Command() == Message.CommandType.ERROR);

            string trace_sign = StringTable.StringAt472();

            Logger.Trace(trace_sign + o.GetLinkName());

            RouteOverride oldOverride = ((Packet)rc._req).GetOverride();

            // Copies the request override's option, parameter and request id onto the frame so
            // BuildTransactionResult sees them.
            if (oldOverride != null) {
                nfr.SetProtoOpt(oldOverride.ProtoOpt);
                nfr.SetProtoOptPar(oldOverride.ProtoOptPar);
                nfr.SetRequestId(oldOverride.GetRequestId());
                
            }

            if (cVALUE) {

                f3 = ((ValueMessage)nfr.GetMessage());

                // Only the first VALUE is examined and completes the transaction; later VALUE
                // frames are just stored.
                rc.got_values++;
                if (rc.got_values == 1) {
                    ushort availableItems = 0;
                    Logger.Trace(trace_sign + o.GetLinkName() + StringTable.StringAt473() + f3.CommandName().Count.ToString());
                    if (f3.CommandName().Count >= 2) {
                        byte[] vb = f3.CopyPayload().ToArray();
                        Logger.Trace(StringTable.GetString35());
                        // The count is the first two payload bytes, big-endian; for example, bytes
                        // 0x01, 0x2C give 300.
                        availableItems = (ushort)((vb[0] << 8) + vb[1]);
                        Logger.Trace(trace_sign + StringTable.StringAt474() + availableItems.ToString() + StringTable.StringAt475() + o.GetLinkName());
                        Logger.Trace(trace_sign + StringTable.StringAt476() + f3.ToString());

                        // Marked -1 so BuildTransactionResult appends only its payload.
                        nfr.SetRequestId(-1);
                        rc.AddReply(nfr);


                        if (availableItems == 0) {
                            Logger.Trace(trace_sign + StringTable.StringAt477() + o.GetLinkName());
                            oldOverride = null; //empty device DataID list
                        } else {
                            ((Packet)rc._req).GetQuery().SetStatus(1);
                        }
                    } else {
                        Logger.Error(trace_sign + StringTable.StringAt478());
                        oldOverride = null; //empty device DataID list
                    }

                    if (oldOverride != null) {
                        Logger.Trace(StringTable.GetString35());
                        NamedQuery reqFrame = ((Packet)rc._req).GetQuery();
                        // With option 2 and a non-zero count, one sub-request is queued per item.
                        // Each carries a copy of the override with request id i (0 to count-1) and
                        // option 0. Every sub-request after the first gets mode 1, and all are
                        // parented to the original request.
                        if (oldOverride.ProtoOpt == 2 && availableItems > 0) {
                            RouteOverrideList rfTrPom = new RouteOverrideList();

                            for (int i = 0; i < availableItems; i++) {
                                rfTrPom.Clear();

                                RouteOverride rfDesc = new RouteOverride(oldOverride);
                                rfDesc.SetRequestId(i);
                                rfDesc.ProtoOpt = 0;

                                rfTrPom.Add(rfDesc);

                                Packet rq1 = new NmsSubRequest(ref rfTrPom, (Address)rc._req.GetAddrFrom().ToString(), (Address)rc._req.GetAddrTo().ToString(), (CommandArguments.Address)rfDesc.GetDataId());
                                rq1.SetParent((Packet)rc._req);
                                if (i > 0) {
                                    rq1.SetMode(1);
                                }

                                Logger.Trace(StringTable.StringAt479() + i.ToString() + StringTable.StringAt480() + rc._req.GetAddrFrom().ToString() + StringTable.StringAt481() + rc._req.GetAddrTo().ToString());
                                Logger.Trace(StringTable.GetString35());

                                rq1.IsProtocolInternal = false;
                                o._InternalTrnList.Add(rq1);
                            }
                        }
                    }

                    // The transaction completes as soon as the count is read; the queued
                    // sub-requests run afterwards as separate transactions.
                    rc.Complete(true, StringTable.GetString5());
                } else {
                    rc.AddReply(nfr);
                }
                return;
            }
            if (cERROR) {
                string errInfoText = StringTable.StringAt482();
                // If reading the error frame throws, the default error text is kept.
                try {
                    ErrorMessage errFrame = (ErrorMessage)nfr.GetMessage();
                    errInfoText = ((int)errFrame.CommandName()).ToString() + StringTable.GetString371() + errFrame.ErrorCodeName();
                } catch (Exception) {
                    //nothing to do            
                }
                rc.Complete(false, errInfoText);
            }            
        }

        public static void FailTransaction(NmsProtocol o, Transaction rc, Reply nfr) {
            rc.Complete(false, StringTable.StringAt483());
        }

        /// <summary>
        /// Stores the reply but completes only on ERROR; any other reply leaves the transaction
        /// open.
        /// </summary>
        public static void HandleSetResponse(NmsProtocol o, Transaction noUse1, Reply nfr) {
            noUse1.AddReply(nfr);
            o.IncrementActivityCount();

            if (nfr.GetMessage().Command() == Message.CommandType.ERROR) {
                noUse1.Complete(false, StringTable.StringAt484());
            }
        }

        /// <summary>
        /// Stores every frame. A first VALUE that only echoes the get-all id is not counted. The
        /// count frame itself is counted, so an expected count of 3 is reached after the count
        /// frame plus two more VALUEs. The transaction succeeds on the end id or on reaching the
        /// count, and fails on ERROR.
        /// </summary>
        public static void HandleGetAllResponse(NmsProtocol sh, Transaction rc, Reply nfr) {
            ValueMessage f3 = null;
            rc.AddReply(nfr);

            bool cVALUE = (nfr.GetMessage().Command() == Message.CommandType.VALUE);
            bool cERROR = (nfr.GetMessage().Command() == Message.CommandType.ERROR);
            bool eofTrn = false;
            string errTxt = StringTable.GetString5();

            if (cVALUE) {
                f3 = (ValueMessage)nfr.GetMessage();
                if (rc.got_values == 0 && f3.Command() == NmsProtocol.cGetAll_id) {
                    Logger.Trace(StringTable.StringAt485());
                    cVALUE = false;
                }
            }

            if (cVALUE) {
                rc.got_values++;
                if (rc.got_values == 1) {
                    Logger.Trace(StringTable.StringAt486() + rc.got_values.ToString());
                }

                sh.IncrementActivityCount();

                if (f3.Command() == (CommandArguments.Address)NmsProtocol.cCount_id) {
                    byte[] tmpB = new byte[2];
                    f3.CommandName().CopyTo(tmpB, 0);
                    rc.expected_count = CommandArguments.ByteConverter.ToUInt16(tmpB);
                    Logger.Debug(StringTable.StringAt487() + rc.expected_count.ToString());
                }

                if (f3.Command() == (CommandArguments.Address)NmsProtocol.cEnd_id) {
                    Logger.Trace(StringTable.StringAt488() + rc.expected_count.ToString() + StringTable.StringAt489() + rc.got_values.ToString());
                }

                if ((rc.expected_count == rc.got_values) && (rc.expected_count > 0)) {
                    Logger.Trace(StringTable.StringAt490());
                }

                eofTrn = (f3.Command() == (CommandArguments.Address)NmsProtocol.cEnd_id) || ((rc.expected_count > 0) && (rc.expected_count == rc.got_values));
            }

            if (eofTrn || cERROR) {
                if (cERROR) {
                    errTxt = StringTable.StringAt491();
                    rc.Complete(false, errTxt);
                    return;
                }
                rc.Complete(true, errTxt);
            }
        }

        /// <summary>
        /// Internal requests do not keep their replies. An ERROR fails with "code, separator,
        /// name", and a code of 0 is replaced by ERROR_OUT_OF_RANGE. A VALUE succeeds, and any
        /// other frame leaves the transaction open.
        /// </summary>
        public static void HandleCommandResponse(NmsProtocol o, Transaction rc, Reply nfr) {
            RouteOverride oldOverride = ((Packet)rc._req).GetOverride();
            if (oldOverride != null) {
                nfr.SetProtoOpt(oldOverride.ProtoOpt);
                nfr.SetProtoOptPar(oldOverride.ProtoOptPar);
                nfr.SetRequestId(oldOverride.GetRequestId());
            }

            o.IncrementActivityCount();

            if (!rc._req.IsProtocolInternal) {
                rc.AddReply(nfr);
            } else {
                Logger.Trace(StringTable.StringAt492() + o.GetLinkName() + StringTable.StringAt493());
            }

            if (nfr.GetMessage().Command() == Message.CommandType.ERROR) {
                ErrorMessage fe = (ErrorMessage)nfr.GetMessage();
                int errCode = (int)fe.CommandName();
                string errInfoText = fe.ErrorCodeName();
                if(errCode == 0) {
                    Logger.Error(StringTable.StringAt494());
                    errCode = (int)Codes.ErrorCode.ERROR_OUT_OF_RANGE;
                    errInfoText = Codes.ErrorCode.ERROR_OUT_OF_RANGE.ToString();
                }
                rc.Complete(false, errCode.ToString() + StringTable.GetString371() + errInfoText);
            } else if (nfr.GetMessage().Command() == Message.CommandType.VALUE) {
                rc.Complete(true, StringTable.GetString5());
            }
        }
    }
}
