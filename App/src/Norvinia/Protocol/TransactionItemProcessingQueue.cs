using System;
using System.Threading;

using Norvinia.Diagnostics;
using Norvinia.Queue;
using Norvinia.Protocol.Transaction;

namespace Norvinia.Protocol
{
	/// <summary>
	/// One background thread drains the queue and passes each item to the job handler.
	/// _mrevIsAllDone reports whether the queue has drained.
	/// </summary>
	public class TransactionItemProcessingQueue
	{
		/* Possible HOT FUNCTIONAL EXTENSIONS:
         * 
         * DONE 20120402 hot function to keep old not processed but queued tasks at the end of the queue forever
         *  Q: why? A: because the partything may be a job (and stay forever asking for work items)
         *               And this queue is used for here to process the work items and pass through the jobs
         * DONE 20120402 hot function where the owner takes away the WorkItems from the queue,
         *  Q: why (not)? A: because the generics may be used for jobs. So we do not take away ownership away from here.
         * 
         */
		public delegate TransactionItem appJobHandlerDelegate(int iJobId, TransactionItem req);
		public delegate void appJobExceptionHandlerDelegate(int iJobId, TransactionItem req, ThreadSafeMsgQueueExceptionEventArgs args);

		private appJobHandlerDelegate appJHFunc;
		private appJobExceptionHandlerDelegate _appJEHFunc;

        ///////////////////////////////////////////////////////
        // This is the "main" processing thread which actually
        // processes all of the ITEM TransactionItemProcessingQueue
        ///////////////////////////////////////////////////////

        protected Thread processThread;
        protected bool stop;

        /// <summary>
        /// Starts signalled so WaitForAllDone returns at once before anything is posted.
        /// </summary>
        protected ManualResetEvent _mrevIsAllDone = new ManualResetEvent(true);

        /// <summary>
        /// Ids start at 1000 and rise by one per post. In the default unchecked context they wrap
        /// to negative after int.MaxValue.
        /// </summary>
        protected int iWorkQueueId = 1000;

        protected string _name = "";

        private ThreadSafeMsgQueue<TransactionItem> _pqTransactionItems = new ThreadSafeMsgQueue<TransactionItem>();


        private void _BaseInit()
        {
            // Handlers are attached before the thread starts, so no item is processed without
            // them. The named constructors set _name only after the thread is running.
            _pqTransactionItems.OnProcessItem += new ThreadSafeMsgQueue<TransactionItem>.ProcessItemDlgt(DoWork);
            _pqTransactionItems.OnProcessItemException += new ThreadSafeMsgQueue<TransactionItem>.QueueItemProcessingExceptionDlgt(WorkException);

            processThread = new Thread(new ThreadStart(TransactionItemProcessingThread));
            processThread.IsBackground = true;
            processThread.Start();
        }


        public TransactionItemProcessingQueue()
		{
            _BaseInit();
		}


        public TransactionItemProcessingQueue(string name)
        {
            _BaseInit();
            _name = name;
        }


        public TransactionItemProcessingQueue(appJobHandlerDelegate ajhdelegate)
		{
            _BaseInit();
            SetJobHandlerDelegate(ajhdelegate);
		}

        public TransactionItemProcessingQueue(appJobHandlerDelegate ajhdelegate, string name)
        {
            _BaseInit();
            SetJobHandlerDelegate(ajhdelegate);
            _name = name;
        }

        public TransactionItemProcessingQueue(appJobHandlerDelegate ajhdelegate,
            appJobExceptionHandlerDelegate exceptionDelegate,
            string name)
        {
            _BaseInit();
            SetJobHandlerDelegate(ajhdelegate);
            _appJEHFunc = exceptionDelegate;
            _name = name;
        }

        public void SetJobHandlerDelegate( appJobHandlerDelegate ajhdelegate)
        {
            appJHFunc = ajhdelegate;
        }

        /// <summary>
        /// <para>Gets the actual size of the queue.</para>
        /// </summary>
        /// <returns>An integer representing the number of items.</returns>
        public int GetItemCount()
        {
                return _pqTransactionItems.GetQueueSize();
        }



        /// <summary>
        /// Enables or disables the ability to process ItemQueue items
        /// </summary>
        /// <param name="enableProcessing"></param>
        public void EnableProcessing(bool enableProcessing)
        {
            lock (_pqTransactionItems)
            {
                Trace.Debug("TrnItemProcQ.EnableP( ) " + enableProcessing.ToString());
                _pqTransactionItems.EnableProcessing(enableProcessing);
            }
        }


        /// <summary>
        /// PostTransactionItem
        /// Posts a new TransactionItem to the queue. Use this method to pass items to the queue!
        /// Will reset the AllDone EventCode
        /// </summary>
        /// <param name="ti"></param>
        public int PostTransactionItem(TransactionItem ti)
        {
            int retVal = 0;

            lock (_pqTransactionItems)
            {
                // The reset happens under the same lock as id assignment, so WaitForAllDone blocks
                // from the moment a post begins. Post itself runs outside the lock.
                _mrevIsAllDone.Reset(); // Reset the Done flag!!!

                retVal = iWorkQueueId++;
                ti.SetWorkQueueId(retVal);
            }

            Trace.Debug("TrnItemProcQ.PostTrnItem #" + ti.GetWorkQueueId());
            _pqTransactionItems.Post(ti); // Awakes waiting thread for processing!

            return retVal;
        }

        /// <summary>
        /// Terminates the worker thread.
        /// </summary>
        public void Stop()
        {
            // Items still queued are cleared and never reach DoWork. Join returns once the loop
            // next checks stop after WaitForItem returns.
            stop = true;
            _pqTransactionItems.Clear();
            processThread.Join();
        }


        public void WaitForAllDone()
        {
            // Waits at most 60 seconds. A timeout only logs a warning, so callers cannot tell a
            // drained queue from a timeout.
            bool bDone = _mrevIsAllDone.WaitOne(60000, false);

            if (bDone == false)
            {
                Trace.Warn("TrnItemProcQ.WtAllDone: !!!!!!!!!!!!! No signal received");
            }
            else
            {
                Trace.Debug("TrnItemProcQ.WtAllDone: Signal received");
            }
        }

        /// <summary>
        /// This thread waits for queue work signals and processes the queued items
        /// </summary>
        protected void TransactionItemProcessingThread()
        {
            bool bIsItem = false;
            while (!stop)
            {
                // Waking regularly lets the loop see stop even when the queue stays empty.
                bIsItem = _pqTransactionItems.WaitForItem(5);

                if (bIsItem)
                {
                    _pqTransactionItems.ProcessAllAvailableEvents();

                }
            }
        }

        /// <summary>
        /// Callback function that will be fired when a job has to be processed
        /// Arguments contain the TransactionItem Package Info
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void DoWork(object sender,ThreadSafeMsgQueueEventArgs<TransactionItem> args)
        {
            if (appJHFunc != null)
            {
                int iQueueCountBefore = 0;

                lock (_pqTransactionItems)
                {
                    iQueueCountBefore = _pqTransactionItems.GetQueueSize();
                }
                Trace.Debug("-------- next bin job (TrnItemProcQueue '" + _name + "' # " +
                    args.queueItem.GetWorkQueueId().ToString() +
                    " )------ inQb4 " + iQueueCountBefore.ToString());

                // ok
                Trace.Info("TrnItemProcQ.DoWork: thread about to exec #" + 
                           args.queueItem.GetWorkQueueId().ToString());
                // The return value is ignored. If the handler throws, SetDone and the all-done
                // update below are skipped.
                appJHFunc(args.queueItem.GetWorkQueueId(), args.queueItem);

                int iQueueCountAfter = 0;

                lock (_pqTransactionItems)
                {
                    iQueueCountAfter = _pqTransactionItems.GetQueueSize();
                }

                Trace.Debug("TrnItemProcQ.DoWork: " + _name +
                " Work thread executed #" +
                    args.queueItem.GetWorkQueueId().ToString() +
                    " inQaft " + iQueueCountAfter.ToString());

                // The event is set only if the queue is empty after the handler returns. An item
                // posted while the handler ran keeps it reset.
                lock (_pqTransactionItems)
                {
                    args.queueItem.SetDone = true;

                    if (_pqTransactionItems.GetQueueSize() == 0)
                    {
                        _mrevIsAllDone.Set();

                        Trace.Debug("TrnItemProcQ.DoWork: All work from the queue " + _name + " consumed.");
                    }
                    else
                    {
                        Trace.Debug("TrnItemProcQ.DoWork: Still work to be done " + _name + "  Count=" + 
                            _pqTransactionItems.GetQueueSize().ToString());

                        _mrevIsAllDone.Reset();
                    }
                }
            }
            else
            {
                // Without a handler the item is dropped. SetDone is not set and the all-done event
                // stays reset, so WaitForAllDone can run into its timeout.
                Trace.Fatal("TrnItemProcQ.DoWork - no handler " + _name);
            }
        }


        /// <summary>
        /// CallBack Method for Exception Handling: Any exception that has occurred within
        /// the DoWork() method will be passed to this function
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void WorkException(Object sender,
                                    ThreadSafeMsgQueueExceptionEventArgs args)
        {
            if (_appJEHFunc != null)
            {
                // A RefObject that is not a TransactionItem throws InvalidCastException. A null
                // one throws at GetWorkQueueId.
                TransactionItem ti = (TransactionItem)args.RefObject; // NOT PROPER

                _appJEHFunc(ti.GetWorkQueueId(), ti, args);
            }
        }
    }
}
