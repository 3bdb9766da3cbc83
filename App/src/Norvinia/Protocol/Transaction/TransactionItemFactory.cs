using System;
using System.Collections.Generic;

using Norvinia.Conversions;
using Norvinia.Diagnostics;
using Norvinia.Protocol.Nmsg1v2;

namespace Norvinia.Protocol.Transaction
{
    public class TransactionFactory
    {

        /// <summary>
        /// Only the first split item is returned, and any others are dropped. Returns null when the
        /// split produces nothing.
        /// </summary>
        public static TransactionItem CreateTransactionItem(string protocolName, TextTransactionItem tti)
        {
            Trace.Warn("TrnItemFactory.CreateTrnItem:: Function is DEPRECATED 2014-09. Use CreateMultipleTrnItems");

            var rv = CreateMultipleTrnItems(protocolName, tti);

            if (rv.Count > 0) return rv[0];
            else return null;
        }

        /// <summary>
        /// Produces one or multiple ("split") TransactionItems out of one text TextTransactionItem 
        /// depending on the protocol used
        /// </summary>
        /// <param name="protocolName"></param>
        /// <param name="tti"></param>
        /// <returns></returns>
        public static List<TransactionItem> CreateMultipleTrnItems(string protocolName, TextTransactionItem tti)
        {
            var transactions = new List<TransactionItem>();

            // Turn textdata into binarydata!
            var trnDataList = new TransactionDataList();

            foreach (var txtAtom in tti.Data)
            {
                List<byte> theBytes = null;

                if (string.IsNullOrEmpty(txtAtom.Value) == false)
                {
                    theBytes = DataEncodingPresentation.StringToByteList(
                                txtAtom.Encoding,
                                txtAtom.Value);
                }
                else
                {
                    theBytes = new List<byte>();
                }

                var bda = new BinaryDataAtom(txtAtom.ID, theBytes);

                // Passed by ref, so the callee may replace the atom instance before it is added.
                txtAtom.CopyToBda(ref bda);

                // Atoms with null or empty text still go in as zero-length byte lists, so the
                // binary list keeps the count and order of tti.Data.
                trnDataList.Add(bda);  // even if theBytes is LENGTH==0

                // Done Text->Binary
            }

            // Only "norvinia_nmsg1p2" and "transp" use trnDataList. For "textprotocol" and any
            // unknown name the converted atoms are thrown away and one item carrying the original
            // text transaction is returned. Names are matched case-sensitively.
            switch (protocolName)
            {
                case "textprotocol":
                    break;

                case "norvinia_nmsg1p2":
                    return Norvinia.Protocol.Nmsg1v2.NMSTransactionItemFactory.CreateMultipleTrnItems(tti,
                        ref trnDataList,
                        ref transactions);

                case "transp":
                    return ProtocolTransparent.CreateMultipleTrnItems(tti,
                        ref trnDataList,
                        ref transactions);
                
                default:
                    break;
            }


            {
                // On this path the list always holds exactly one item.
                var ti = new TransactionItem();
                ti.SetOriginalTextTransaction(tti);
                ti.SetWorkQueueId(tti.GetWorkQueueId());
                transactions.Add(ti);
                return transactions;
            }
        }


        public static TextTransactionItem ReturnTexTransactionItem(string protocolName,
            TransactionItem ti)
        {
            switch (protocolName)
            {
                case "textprotocol":
                    break;

                case "norvinia_nmsg1p2":
                    return Norvinia.Protocol.Nmsg1v2.NMSTransactionItemFactory.ReturnTexTransactionItem(ti);

                case "transp":
                    return ProtocolTransparent.ReturnTextTransactionItem(ti);
    
                default:
                    break;
            }

            // "textprotocol" and unknown names return null, so callers must handle null.
            return null;
        }

        /// <summary>
        /// Checks if the text transaction item refers to a delay
        /// </summary>
        /// <param name="tti"></param>
        /// <param name="bda"></param>
        /// <returns></returns>
        public static TransactionItem CheckCommonOperationBTrnItem(ref TextTransactionItem tti,
                                    ref BinaryDataAtom bda)
        {
            bool bIsDelayAction = false;
            string lCmnOp;

            if (string.IsNullOrEmpty(bda.CommonOp) == false ||
                string.IsNullOrEmpty(bda.DataId)   == true)
            {
                // Trimmed and lower-cased so " DelayMs " still matches. A null op becomes empty.
                lCmnOp = (bda.CommonOp ?? string.Empty).Trim().ToLower();

                // A non-empty op other than "delayms" yields no request. An empty op with no data
                // id is treated as a delay as well.
                if (lCmnOp.Length > 0)
                {
                    switch(lCmnOp)
                    {
                        case "delayms":
                            bIsDelayAction = true;
                            break;



                        default:
                            break;
                    }
                }
                else if (string.IsNullOrEmpty(bda.DataId) == true)
                {
                    // NO Id && NO COP ==> wrong
                    bIsDelayAction = true;
                }


                if (bIsDelayAction)
                {
                    // The delay becomes a GenericRequest that replaces a data transaction. A null
                    // return means the atom is not a delay.
                    GenericRequest gr = new GenericRequest();
                    gr.SetOriginalTextTransaction(tti);
                    gr.NetwrkConnInternal = true;

                    // Special case delayMs!
                    // Convert a DATA atom "delay" to a request
                    // that will be handled by the ICH itself.
                    // hopefully having as side-effect that the device
                    // connection stays open!!!!
                    gr.OptDelayMs = bda.OptDelayMs;

                    return gr;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds the data atom to the transaction item if it holds no data yet
        /// and keeps a reference to it.
        /// </summary>
        /// <param name="bda"></param>
        /// <param name="ti"></param>
        public static void PostApplyCommonData(ref BinaryDataAtom bda,
            ref TransactionItem ti)
        {
            if (ti != null)
            {
                if (ti.TrnData.Count == 0)
                {
                    ti.TrnData.Add(bda);
                }

                // refBda is set even when TrnData already holds atoms, so it tracks the latest
                // atom while TrnData keeps only the first one. A null ti does nothing.
                ti.refBda = bda; 
            }
        }
    }
}
