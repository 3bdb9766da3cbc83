/*
 * Keeps the open transactions in a list guarded by a Mutex and routes incoming replies to them.
 * Create builds a transaction wired to OnTransactionClosed and adds it to the list. Deliver
 * matches each reply by request id and passes it to ProcessReply while still holding the mutex.
 * When a transaction completes, its dispose callback calls OnTransactionClosed, which removes it
 * by its NMS request id. Because Mutex can be re-entered by the thread that owns it, a completion
 * triggered inside Deliver can take the same lock again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using App.Messages;
using App.Messages.Requests;
using App.Resources;
using CommandArguments;


namespace Messaging
{
	public class TransactionRegistry
	{
		protected List<Transaction> _transactions = new List<Transaction>();
		protected Mutex _datamutex = new Mutex();

		/// <summary>
		/// Returns the list count after adding, for example 3 when two transactions were already
		/// open.
		/// </summary>
		public int Add(Transaction dlgc)
		{
			_datamutex.WaitOne();
			_transactions.Add(dlgc);
			int num = _transactions.Count;
			_datamutex.ReleaseMutex();
			return num;
		}

		public Transaction Create(NmsProtocol proto, IRequest req, UInt16 nmsAckReqId, out int listCount)
		{
			Transaction newDlgC;
			// The registry's close handler becomes the dispose callback, so a completed
			// transaction removes itself.
			newDlgC = new Transaction(new Transaction.DisposeHandler(this.OnTransactionClosed), proto, req, nmsAckReqId);
			listCount = Add(newDlgC);
			return newDlgC;
		}

		public int GetCount()
		{
			_datamutex.WaitOne();
			int retVal = _transactions.Count;
			_datamutex.ReleaseMutex();
			return retVal;
		}

		// --------------------------------------------------------------------------------
		public delegate int TransactionMatcher(Transaction pDlg, int iIdx);

		/// <summary>
		/// Does not lock; callers in this class hold the mutex. The matcher returns 0 for a match.
		/// Every item is visited, so when several match, the last one wins. With iRemoveIt set,
		/// that item is removed.
		/// </summary>
		public Transaction Find(TransactionMatcher lbda, Boolean iRemoveIt, out int found_at)
		{
			int idx = 0;
			int found_idx = -1;
			Transaction item = null;
			found_at = -1;

			_transactions.ForEach(delegate (Transaction d)
			{
				int ret = lbda(d, idx);
				if (ret == 0)
				{
					item = d;
					found_idx = idx;
				}
				idx++;
			});

			found_at = found_idx;
			// Removal happens after ForEach, because changing the list during ForEach throws.
			if (iRemoveIt && found_idx > -1)
			{
				_transactions.RemoveAt(found_idx);
			}

			return item;
		}

		// null if not found
		private Transaction FindByReqId(UInt16 uCompareValNA, out int found_at)
		{
			found_at = -1;
			// Callers must already hold the mutex.
			return Find(delegate (Transaction d, int iIdx)
			{
				if (d._nmsReqId == uCompareValNA)
				{
					return 0;
				}
				return -1;
			}, false, out found_at);
		}

		// null if not found, removes the found transaction
		public Transaction TakeByReqId(UInt16 uCompareValNA, out Boolean found)
		{
			// found reports whether any item matched, and the match is removed in the same locked
			// pass.
			Boolean matched = false;
			_datamutex.WaitOne();
			int found_at = -1;
			found = false;
			Transaction item = Find(delegate (Transaction d, int iIdx)
			{
				if (d._nmsReqId == uCompareValNA)
				{
					matched = true;
					return 0;
				}
				return -1;
			}, true, out found_at);
			found = matched;
			_datamutex.ReleaseMutex();
			return item;
		}

		// null if not found
		public Transaction GetByReqId(UInt16 uCompareValNA)
		{
			_datamutex.WaitOne();
			int found_at = -1;
			Transaction item = FindByReqId(uCompareValNA, out found_at);
			_datamutex.ReleaseMutex();
			return item;
		}

		// null if not found
		public Transaction Remove(UInt16 uCompareValNA)
		{
			_datamutex.WaitOne();
			int found_at = -1;
			Transaction item = FindByReqId(uCompareValNA, out found_at);

			if (found_at > -1)
			{
				_transactions.RemoveAt(found_at);
			}
			_datamutex.ReleaseMutex();
			return item;
		}

		// --------------------------------------------------------------------------------
		// the receiver wants to dispatch a reply
		// returns false - if nobody claims ownership/refuses dispatch 
		public Boolean Deliver(Reply msg)
		{
			// The reply's request id is compared against the ids each transaction expects, chosen
			// by the reply's command type.
			UInt16 rcvdReqId = msg.A().b();
			Boolean isErrorOrValue = msg.a().Command() == Message.CommandType.ERROR || msg.a().Command() == Message.CommandType.VALUE;
			Boolean isAck = msg.a().Command() == Message.CommandType.Ack;
			int found_at = -1;
			Boolean found = false;

			_datamutex.WaitOne();
			Transaction pFound = null;
			try
			{
			// Any other command type never matches, so Deliver returns false without logging a
			// missed match.
			pFound = Find(delegate (Transaction d, int iIdx)
			{
				if (isAck && rcvdReqId == d.expectedAckReqId)
				{
					return 0;
				}
				if (isErrorOrValue && rcvdReqId == d.expectedResponseReqId)
				{
					return 0;
				}
				// An ERROR or VALUE reply carrying the NMS id instead of the expected response id
				// is still accepted, and the mismatch is logged.
				if (isErrorOrValue && rcvdReqId == d._nmsReqId)
				{
					Logger.e(StringTable.XC() + d._nmsReqId.ToString(StringTable.StringAt464()) +
						StringTable.Xc() + d.expectedResponseReqId.ToString(StringTable.StringAt464()) +
						StringTable.XD() + rcvdReqId.ToString(StringTable.StringAt464()));
					return 0;
				}
				return -1;
			}, false, out found_at);

			if (pFound != null)
			{
				found = true;

				if (isErrorOrValue)
				{
					// If reading either address throws, both stay at 0, so they compare equal and
					// no address check follows.
					Address origAddr = (Address)(ushort)0;
					Address receivedAddr = (Address)(ushort)0;
					try
					{
						origAddr = pFound._req.D();
						receivedAddr = msg.a().GetId();
					}
					catch (Exception)
					{
						origAddr = (Address)(ushort)0;
						receivedAddr = (Address)(ushort)0;
					}
					if (origAddr != null && receivedAddr != null && origAddr != receivedAddr)
					{
						// An address mismatch rejects the reply only when Codes.C rejects the
						// original address; Codes.c decides only whether to log.
						if (!Codes.C(origAddr.b()))
						{
							Logger.E(StringTable.StringAt461() +
								origAddr.b() + StringTable.StringAt462() +
								receivedAddr.b());
							found = false;
						}
						if (!Codes.c(origAddr.b()))
						{
							Logger.e(StringTable.StringAt461() +
								origAddr.b() + StringTable.StringAt462() +
								receivedAddr.b());
						}
					}
				}

				// A rejected reply is not processed, but pFound stays set, so the not-found
				// logging below is skipped.
				if (found)
				{
					pFound.ProcessReply(msg);
				}
			}
			}
			finally
			{
				_datamutex.ReleaseMutex();
			}

			if (pFound == null)
			{
				if (isAck)
				{
					Logger.e(StringTable.StringAt463() + rcvdReqId.ToString(StringTable.StringAt464()));
				}
				else if (isErrorOrValue)
				{
					Logger.e(StringTable.StringAt465() + rcvdReqId.ToString(StringTable.StringAt464()));
				}
			}

			return found;
		}

		// called by a transaction when it is completed
		protected void OnTransactionClosed(Transaction dlgc, UInt16 reqId)
		{
			// Removes by the NMS id, and logs whether it was found along with the remaining count.
			Logger.H(StringTable.StringAt466() + reqId.ToString(StringTable.StringAt464()) + StringTable.StringAt467());
			Boolean found = false;
			TakeByReqId(reqId, out found);
			int num = _transactions.Count;
			Logger.H(StringTable.StringAt468() + reqId.ToString(StringTable.StringAt464()) +
				StringTable.StringAt469() + found.ToString() +
				StringTable.StringAt470() + num.ToString());
		}
	}
}
