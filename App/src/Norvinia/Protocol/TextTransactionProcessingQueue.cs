/*
 * Runs one background thread that drains a ThreadSafeMsgQueue of TextTransactionItem jobs. It
 * hands each job to an application job handler, and while the queue is idle it calls an
 * application interval callback no more often than a set period. Every constructor calls _BaseInit
 * first, so the thread is already running when the setters that follow assign the handlers.
 * PostTextTransactionItem numbers each item and resets the all-done event; DoWork sets that event
 * again once the queue size is zero, and WaitForAllDone waits on it. Stop sets a flag, clears
 * pending items and joins the thread.
 */
using System;
using System.Threading;

using Norvinia.Queue;
using Norvinia.Diagnostics;
using Norvinia.Protocol.Transaction;


namespace Norvinia.Protocol
{
	/// <summary>
	/// Summary description for TransactionProcessingQueue.
	/// </summary>
	public class TextTransactionProcessingQueue
	{
		/// <summary>
		/// The single worker thread started in _BaseInit; Stop blocks on it with Join.
		/// </summary>
		protected Thread processThread;
		/// <summary>
		/// Polled by the worker loop once per pass; only Stop sets it.
		/// </summary>
		protected bool stop;

        /// <summary>
        /// Starts signalled, so WaitForAllDone returns at once if nothing has been posted yet.
        /// </summary>
        protected ManualResetEvent _mrevIsAllDone = new ManualResetEvent(true); // signalled when no work available - after whole queue gets empty 
		/// <summary>
		/// Only advanced inside the lock in PostTextTransactionItem, so the first post gets 10000
		/// and the second 10001.
		/// </summary>
		protected int iWorkQueueId = 10000; // next number of created command in queue or handshake
        /// <summary>
        /// Minimum gap between interval callbacks; it is checked only after a 5 ms wait for items
        /// ends without work, so a steady stream of items postpones the callback.
        /// </summary>
        protected int _timerIntervalMs = 2000;
        
        private ThreadSafeMsgQueue<TextTransactionItem> _pqTextTransactionItems = new ThreadSafeMsgQueue<TextTransactionItem>();



        /// <summary>
        /// DoWork passes the item's work queue id and the item, and ignores the returned item.
        /// </summary>
        public delegate TextTransactionItem appJobHandlerDelegate(int iJobId, TextTransactionItem req);
        private appJobHandlerDelegate appJHFunc = null;
        public delegate void appIntervalDelegate();
        private appIntervalDelegate appIntervalHFunc = null;
        /// <summary>
        /// Called from WorkException with the item taken from the exception args' RefObject.
        /// </summary>
        public delegate void appJobExceptionHandler(int iJobId, TextTransactionItem req, ThreadSafeMsgQueueExceptionEventArgs args);
        private appJobExceptionHandler appEHFunc = null;


        public TextTransactionProcessingQueue()
        {
            _BaseInit();
        }
        public TextTransactionProcessingQueue(appJobHandlerDelegate ajhdelegate)
        {
            _BaseInit();
            SetJobHandlerDelegate(ajhdelegate);
        }
        public TextTransactionProcessingQueue(appJobHandlerDelegate ajhdelegate, appIntervalDelegate aihdelegate, int timerIntervalMs)
        {
            _BaseInit();
            SetJobHandlerDelegate(ajhdelegate);
            SetIntervalDelegate(aihdelegate);
            SetIntervalMs(timerIntervalMs);
        }
        public TextTransactionProcessingQueue(appJobHandlerDelegate ajhdelegate, appIntervalDelegate aihdelegate, int timerIntervalMs, appJobExceptionHandler ajehdelegate )
        {
            _BaseInit();
            SetJobHandlerDelegate(ajhdelegate);
            SetIntervalDelegate(aihdelegate);
            SetIntervalMs(timerIntervalMs);
            SetExceptionHandlerDelegate(ajehdelegate);
        }

        /// <summary>
        /// Handlers are attached before the thread starts, so the worker never processes an item
        /// without DoWork attached.
        /// </summary>
        private void _BaseInit()
        {

            // Attach handler to this queue
            _pqTextTransactionItems.OnProcessItem += new ThreadSafeMsgQueue<TextTransactionItem>.ProcessItemDlgt(DoWork);
            _pqTextTransactionItems.OnProcessItemException += new ThreadSafeMsgQueue<TextTransactionItem>.QueueItemProcessingExceptionDlgt(WorkException);

            // create & start processing thread
            this.processThread = new Thread(new ThreadStart(TextTransactionItemProcessingThread));
            this.processThread.IsBackground = true;
            this.processThread.Start();

        }

        public void SetJobHandlerDelegate(appJobHandlerDelegate ajhdelegate)
        {
            appJHFunc = ajhdelegate;
        }
        public void SetIntervalDelegate(appIntervalDelegate aihdelegate)
        {
            appIntervalHFunc = aihdelegate;
        }
        public void SetIntervalDelegate(appIntervalDelegate aihdelegate, int timeIntervalMs)
        {
            SetIntervalDelegate(aihdelegate);
            SetIntervalMs(timeIntervalMs);
        }
        public void SetExceptionHandlerDelegate(appJobExceptionHandler exchandler)
        {
            appEHFunc = exchandler;
        }

        public void SetIntervalMs(int timeIntervalMs)
        {
            this._timerIntervalMs = timeIntervalMs;
        }

        
		#region Post TransactionItem

		/// <summary>
		/// Returns the id given to the item. The reset and the id assignment use the same lock that
		/// DoWork holds for its size check, but the item is posted after the lock is released.
		/// </summary>
		public int PostTextTransactionItem (TextTransactionItem ti) {
			int jobid = 0; 
			lock (_pqTextTransactionItems) {
                _mrevIsAllDone.Reset();
                // Post-increment assigns the current counter and then advances it, e.g. the item
                // gets 10000 and the counter becomes 10001.
                ti.SetWorkQueueId ( jobid = iWorkQueueId++);
			}

			_pqTextTransactionItems.Post( ti);
			return jobid;
		} // End: public int PostTextTransactionItem

		#endregion

		#region Stop processing queue.

		/// <summary>
		/// Clearing discards pending items so the loop can reach its flag check; Join then blocks
		/// the caller until the worker leaves its loop, including any job still running.
		/// </summary>
		public void Stop()
		{
			this.stop = true;
            this._pqTextTransactionItems.Clear();
            this.processThread.Join();
		} // End: public void Stop()

		#endregion

        #region minimal synchronization - wait for the empty queue state after the job beein queued.
        public void WaitForAllDone()
        {
            // Waits at most 60 s; on timeout it only logs a warning and returns normally, so the
            // caller cannot tell the two outcomes apart.
            bool statusSignal = _mrevIsAllDone.WaitOne(60000, false);
            if (!statusSignal)
            {
                Trace.Warn("TextTrnProcssngQueue.WaitForAllDone: !!!!!!!!!! No signal received");
            }
            else
            {
                Trace.Debug("TextTrnProcssngQueue.WaitForAllDone: Signal received");
            }
        }
        #endregion


		#region Transaction processing Thread

		protected void TextTransactionItemProcessingThread () {
			bool workTimeoutKeepWaiting = false;

            // The interval clock starts when the thread starts, so with the default 2000 ms the
            // first callback comes no sooner than 2 s later.
            DateTime dt_lastRun = DateTime.Now;
            DateTime dt_now = dt_lastRun;

			while (!this.stop) {
                // use timeout to be able to init the execution on timer elapse
                workTimeoutKeepWaiting = _pqTextTransactionItems.WaitForItem(5);		// ms

                // True leads to draining every available item; false leads to the interval check.
                if (workTimeoutKeepWaiting) {
                    // on item:     process the new items, while new ones are finished.
                    _pqTextTransactionItems.ProcessAllAvailableEvents();
                }
                else {
                    // on timeout: check the main requests queue, and trigger netowrk connections states verification through the queue, if it is empty
                    // It is important, not to check the device status while the main reqest queue is full.
                    if (this.appIntervalHFunc != null)
                    {
                        dt_now = DateTime.Now;
                        // Elapsed time is truncated to whole ms, e.g. last run at t and now t+2003
                        // ms gives 2003 >= 2000, so the callback runs.
                        if ((int)dt_now.Subtract(dt_lastRun).TotalMilliseconds >= _timerIntervalMs)
                        {
                            // Restamped before the call, so the interval is measured from one
                            // callback's start to the next.
                            dt_lastRun = dt_now;
                            appIntervalHFunc();
                        }
                    }
                }
			} // End: while (!this.stop) 
		} // End: protected void TransactionItemProcessingThread () 

		#endregion

		
		#region ProcessHandlers

            /// <summary>
            /// Does nothing if no job handler is set, and then it also leaves the all-done event
            /// untouched.
            /// </summary>
            public void DoWork(object sender, ThreadSafeMsgQueueEventArgs<TextTransactionItem> args)
            {
                if (this.appJHFunc != null) {
                    Trace.Debug("-------- next text job  (TextTrnProcQueue  #" + args.queueItem.GetWorkQueueId()+" ) ------");
				    Trace.Info("TextTrnProcQueue.DoWork: about to execute #"+args.queueItem.GetWorkQueueId());
                    try
                    {
                    DateTime dt1 = DateTime.Now;
                    this.appJHFunc(args.queueItem.GetWorkQueueId(), args.queueItem);
                    DateTime dt2 = DateTime.Now;
                    Trace.Info("TextTrnProcQueue.DoWork: executed #" + args.queueItem.GetWorkQueueId() + " in " + dt2.Subtract(dt1).TotalMilliseconds.ToString("F0") + " ms");
                    }
                    finally
                    {
                    // Runs in finally, so the event is updated even when the handler throws; the
                    // exception still propagates to the queue.
                    lock (_pqTextTransactionItems)
                    {
                        // An empty queue after this job marks all work done; otherwise the event
                        // is held reset.
                        if ( _pqTextTransactionItems.GetQueueSize() == 0) {
                            _mrevIsAllDone.Set();
                            Trace.Debug("TextTrnProcQueue.DoWork: All work from the queue consumed.");
                        } else {
                            _mrevIsAllDone.Reset();
                        }
                    }
                    }
                }
            }
        /// <summary>
        /// Expects RefObject to hold the TextTransactionItem being processed; the handler gets its
        /// id, the item and the original args.
        /// </summary>
        public void WorkException(Object sender, ThreadSafeMsgQueueExceptionEventArgs args)
        {
            if (this.appEHFunc != null)
            {
                TextTransactionItem reqBeingProcessed = (TextTransactionItem)args.RefObject;
                appEHFunc(reqBeingProcessed.GetWorkQueueId(), reqBeingProcessed, args);
            }
        }


		#endregion
				
	} // End: public class TransactionProcessingQueue
} // End namespace Norvinia.Protocol
