/*
 * Runs Packet jobs on a pool of worker threads fed from one JobQueue. Enqueue stamps each packet
 * with a rising job id and queues it. Each worker loops in RunWorker calling TryProcessNext, which
 * peeks at the head packet and decides from its parallelism, its JobMetrics and job-end markers
 * whether to take it, then hands taken packets to the queue's Execute. Dispatch, registered as the
 * queue's dispatch handler, calls the application's executor; when a finished job leaves the queue
 * empty, it signals the idle event and the completion callback. The queue object doubles as the
 * lock for job ids, counting and scheduling, and Shutdown sets stop so every worker loop ends.
 */
using CommandArguments;
using App.Messages.Requests;
using App.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Messaging;

namespace Messaging
{
    public class WorkerPool
    {
        /// <summary>
        /// Marks the pool idle. It starts set; Enqueue and a deferred job-end marker reset it, and
        /// ExecuteJob sets it once a finished job leaves the queue empty. WaitForIdle waits on it.
        /// </summary>
        protected ManualResetEvent _mrevIsAllDone = new ManualResetEvent(true);

        /// <summary>
        /// Next job id, incremented under the queue lock. The first enqueued packet gets 1000, the
        /// next 1001, and so on.
        /// </summary>
        protected int iWorkQueueId = 1000;
        protected string _name = StringTable.GetString5();

        /// <summary>
        /// Number of workers the constructors create. Only the constructors taking iMaxParallel
        /// change it, and they do so before GrowWorkers runs.
        /// </summary>
        protected int _cfgMaxParallel = 1;

        protected List<WorkerThread> _workers = new List<WorkerThread>();

        /// <summary>
        /// ExecuteJob passes the packet's job id as iIndex, along with the packet itself.
        /// </summary>
        public delegate Packet JobExecutor(int iIndex, Packet ti);
        private JobExecutor _appJHFunc;

        /// <summary>
        /// Worker thread callback function if error occurs, error is contained within the error argument
        /// </summary>
        public delegate void JobErrorHandler(int iOwnerHashCode, Packet ti, ElapsedHandler bErr);
        /// <summary>
        /// When no error handler is supplied, the constructors unregister HandleJobError from the
        /// queue, and HandleJobError does nothing while this is null.
        /// </summary>
        private JobErrorHandler _appJEHFunc;

        /// <summary>
        /// Work Complete function
        /// </summary>
        public delegate void AllDoneHandler(int iOwnerHashCode, Packet ti);
        /// <summary>
        /// Called from ExecuteJob, under the queue lock, with the last finished job's id and packet
        /// when that job leaves the queue empty.
        /// </summary>
        private AllDoneHandler _appAWCFunc;


        public delegate Packet JobExecutorWithContext(Packet ti, TransactionMeta Params);
        /// <summary>
        /// Used only when _appJHFunc is null. ExecuteJob passes it a TransactionMeta filled with
        /// the thread index, thread count, job id and the worker's executed-job count.
        /// </summary>
        private JobExecutorWithContext _appJHNewFunc;

        /// <summary>
        /// Enumerate work function. Allows caller to view items currently in internal queue without dequeuing. This queue is thread safe, but done this way to improve performance.
        /// </summary>
        public delegate int ItemPredicate(Packet ti, int iIndex, int iMax);

        /// <summary>
        /// Holds pending packets. The same instance is the lock for job ids, counts, pause state
        /// and the scheduling decision in TryProcessNext.
        /// </summary>
        private JobQueue<Packet>                    _pqTransactionItems = new JobQueue<Packet>();
        /// <summary>
        /// Set true to stop all internally managed workers
        /// </summary>
        protected bool                  stop;

        /// <summary>
        /// _workerMgmtLock serialises GrowWorkers, and _workerCountLock guards the pruning pass in
        /// RemoveFinishedWorkers.
        /// </summary>
        private object _workerMgmtLock = new object();
        private object _workerCountLock = new object();

        /// <summary>
        /// Each constructor wires the same two queue handlers and then starts _cfgMaxParallel
        /// workers, one here. No executor is set, so Dispatch logs an error for every job until
        /// SetJobExecutor is called.
        /// </summary>
        public WorkerPool()
        {
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.DispatchHandler(this.Dispatch));
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            this.GrowWorkers(StringTable.StringAt534(), _cfgMaxParallel);
        }

        public WorkerPool(string name)
        {
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.DispatchHandler(this.Dispatch));
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            this.GrowWorkers(StringTable.StringAt534(), _cfgMaxParallel);
            _name = name;
        }

        public WorkerPool(JobExecutor sectionHandlerWithJobReturn)
        {
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.DispatchHandler(this.Dispatch));
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            this.GrowWorkers(StringTable.StringAt534(), _cfgMaxParallel);
            this.SetJobExecutor(sectionHandlerWithJobReturn);
        }

        public WorkerPool(JobExecutor sectionHandlerWithJobReturn, string name)
        {
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.DispatchHandler(this.Dispatch));
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            this.GrowWorkers(StringTable.StringAt534(), _cfgMaxParallel);
            this.SetJobExecutor(sectionHandlerWithJobReturn);
            _name = name;
        }

        public WorkerPool(JobExecutor sectionHandlerWithJobReturn, JobErrorHandler errorHandler, string name)
        {
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.DispatchHandler(this.Dispatch));
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            this.GrowWorkers(StringTable.StringAt534(), _cfgMaxParallel);
            this.SetJobExecutor(sectionHandlerWithJobReturn);
            _name = name;

            _appJEHFunc = errorHandler;

            // Undoes the error registration made above when errorHandler is null.
            if (_appJEHFunc == null) {
                _pqTransactionItems.RemoveHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            }
        }

        public WorkerPool(JobExecutor sectionHandlerWithJobReturn, JobErrorHandler errorHandler, string name, AllDoneHandler workCompleteFunc)
        {
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.DispatchHandler(this.Dispatch));
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            this.GrowWorkers(StringTable.StringAt534(), _cfgMaxParallel);
            this.SetJobExecutor(sectionHandlerWithJobReturn);
            _name = name;

            _appJEHFunc = errorHandler;

            if (_appJEHFunc == null) {
                _pqTransactionItems.RemoveHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            }
            _appAWCFunc = workCompleteFunc;
        }

        public WorkerPool(JobExecutor sectionHandlerWithJobReturn, JobErrorHandler errorHandler, string name, AllDoneHandler workCompleteFunc, int iMaxParallel)
        {
            // can only set this BEFORE critical init - which is before the workers are created
            _cfgMaxParallel = iMaxParallel;

            _pqTransactionItems.AddHandler(new JobQueue<Packet>.DispatchHandler(this.Dispatch));
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            // Workers are created from the value just assigned, so iMaxParallel 4 starts four
            // workers.
            this.GrowWorkers(StringTable.StringAt534(), _cfgMaxParallel);
            this.SetJobExecutor(sectionHandlerWithJobReturn);
            _name = name;

            _appJEHFunc = errorHandler;

            if (_appJEHFunc == null)
            {
                _pqTransactionItems.RemoveHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            }
            _appAWCFunc = workCompleteFunc;
        }

        /// <summary>
        /// Same as the previous constructor but installs the context-taking executor. _appJHFunc
        /// stays null, so ExecuteJob takes the TransactionMeta path.
        /// </summary>
        public WorkerPool(JobExecutorWithContext sectionHandlerWithJobReturn, JobErrorHandler errorHandler, string name, AllDoneHandler workCompleteFunc, int iMaxParallel)
        {
            // can only set this BEFORE critical init - which is before the workers are created
            _cfgMaxParallel = iMaxParallel;

            _pqTransactionItems.AddHandler(new JobQueue<Packet>.DispatchHandler(this.Dispatch));
            _pqTransactionItems.AddHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            this.GrowWorkers(StringTable.StringAt534(), _cfgMaxParallel);
            _appJHNewFunc = sectionHandlerWithJobReturn;
            _name = name;

            _appJEHFunc = errorHandler;

            if (_appJEHFunc == null)
            {
                _pqTransactionItems.RemoveHandler(new JobQueue<Packet>.ErrorHandler(this.HandleJobError));
            }
            _appAWCFunc = workCompleteFunc;
        }

        /// <summary>
        /// Use this to set the job processor callback function
        /// </summary>
        /// <param name="sectionHandlerWithJobReturn"></param>
        public void SetJobExecutor(JobExecutor sectionHandlerWithJobReturn)
        {
            _appJHFunc = sectionHandlerWithJobReturn;
        }

        /// <summary>
        /// Current number of jobs in queue about to be processed
        /// </summary>
        public int QueuedItemCount()
        {
            // Reads the queue count without taking the queue lock.
            return _pqTransactionItems.Count();
        }

        /// <summary>
        /// This will change the name assigned to the queue
        /// </summary>
        /// <param name="name"></param>
        public void SetName(string name)
        {
            // Takes the queue lock so the rename does not interleave with other queue-locked
            // sections.
            lock (_pqTransactionItems)
            {
                _name = name;
            }
        }

        /// <summary>
        /// Changing this to TRUE will result in queue of items being read, but not actually sent to the processor.
        /// Once set back to FALSE, processing continues from normal.
        /// This is thread safe.
        /// </summary>
        /// <param name="blockProcessJobsAndDontPassToProcessor"></param>
        public void SetPaused(bool blockProcessJobsAndDontPassToProcessor)
        {
            lock (_pqTransactionItems)
            {
                Logger.Debug(StringTable.StringAt535() + blockProcessJobsAndDontPassToProcessor.ToString());
                // Toggles the queue's blocked flag under the queue lock. SetWorkerCount saves and
                // restores the same flag.
                _pqTransactionItems.SetBlocked(blockProcessJobsAndDontPassToProcessor);
            }
        }

        /// <summary>
        /// Current number of parallel processors running
        /// </summary>
        public int RemoveFinishedWorkers()
        {
            // Prunes finished workers and returns the remaining count, which every scheduling
            // decision treats as the pool size.
            lock (_workerCountLock)
            {
                // clear out any completed but not removed threads
                if (_workers.Count > 0)
                {
                    // Walks backward so RemoveAt does not shift entries still to be visited. The
                    // loop stops at index 1, so the entry at index 0 stays in the list whatever
                    // its state.
                    for (int i = _workers.Count - 1; i > 0; i--)
                    {
                        if (_workers[i].IsFinished())
                            _workers.RemoveAt(i);
                    }
                }
            }
            return _workers.Count;
        }

        /// <summary>
        /// Manage the thread count of the worker threads. Threadsafe.
        /// </summary>
        /// <param name="threadCount"></param>
        protected void GrowWorkers(string reason, int threadCount)
        {
            // Holds _workerMgmtLock throughout, while RemoveFinishedWorkers takes _workerCountLock
            // inside it. Callers such as TryProcessNext may already hold the queue lock.
            lock (_workerMgmtLock)
            {
                int iCurThreadCount = this.RemoveFinishedWorkers();
                // New workers are numbered from the current count, so their indices continue after
                // the existing ones.
                int iCurrentIndex = iCurThreadCount;

                if (iCurThreadCount < threadCount)
                {
                    Logger.Debug(StringTable.StringAt536() + reason + StringTable.StringAt537() + iCurrentIndex.ToString() + StringTable.StringAt538() + threadCount.ToString());

                    // Adds workers until the pruned count reaches threadCount. Example: with one
                    // worker and threadCount 3, this adds workers numbered 1 and 2.
                    do
                    {
                        WorkerThread worker = new WorkerThread();
                        worker.Initialize(iCurrentIndex++, new WorkerThread.WorkerProc(RunWorker), false);
                        _workers.Add(worker);
                    }
                    while (this.RemoveFinishedWorkers() < threadCount);

                    // Starts only the workers added in this call, at indices iCurThreadCount to
                    // threadCount - 1, so workers already running are not started twice.
                    for (int i = iCurThreadCount; i < threadCount; i++)
                    {
                        _workers[i].Start();
                    }

                    Logger.Debug(StringTable.StringAt536() + reason + StringTable.StringAt539() + this.RemoveFinishedWorkers().ToString() + StringTable.StringAt538() + threadCount.ToString());
                }
            }
        }

        /// <summary>
        /// Manage the thread count of the worker threads. Threadsafe.
        /// </summary>
        /// <param name="threadCount"></param>
        private int SetWorkerCount(int threadCount, bool skipWait, int waitTimeout)
        {
            // Resizes the pool to threadCount under the queue lock and returns the resulting
            // worker count. The target is clamped to 1..100 first, so 0 becomes 1 and 250 becomes
            // 100.
            int returnCount = 0;
            lock (_pqTransactionItems)
            {
                // Set Sanity.
                if (threadCount < 1)
                    threadCount = 1;
                if (threadCount > 100)
                    threadCount = 100;

                bool original = _pqTransactionItems.IsBlocked();
                // Unblocks the queue while the resize runs. The saved state is restored before the
                // lock is released.
                _pqTransactionItems.SetBlocked(false);

                int iCur = this.RemoveFinishedWorkers();

                Logger.Debug(StringTable.StringAt540() + iCur.ToString() + StringTable.StringAt538() + threadCount.ToString() + StringTable.StringAt541() + skipWait.ToString() + StringTable.StringAt542() + waitTimeout.ToString());

                int original_thread_size = iCur;

                // Increase workers.
                if (iCur < threadCount)
                {
                    this.GrowWorkers(StringTable.StringAt543(), threadCount);
                }
                // Decrease workers
                else if (iCur > threadCount)
                {
                    // Shrinks from the end: stops the last worker, waits up to waitTimeout for it
                    // unless skipWait is set, then joins it without a limit and removes it,
                    // repeating until the count matches.
                    do
                    {
                        int iWorkerIndex = this.RemoveFinishedWorkers() - 1;
                        _workers[iWorkerIndex].Stop();

                        if (!skipWait)
                        {
                            _workers[iWorkerIndex].Join(waitTimeout);
                        }

                        _workers[iWorkerIndex].Join();

                        _workers.RemoveAt(iWorkerIndex);
                        // This break is the only exit. After clamping, threadCount is at least 1,
                        // so the while condition holds on every pass.
                        if (this.RemoveFinishedWorkers() == threadCount)
                            break;
                    }
                    while (threadCount > -1);
                }
                else
                {
                    Logger.Debug(StringTable.StringAt544() + iCur.ToString() + StringTable.StringAt545() + threadCount.ToString() + StringTable.StringAt546());
                }

                returnCount = this.RemoveFinishedWorkers();

                if (original_thread_size != threadCount)
                {
                    Logger.Debug(StringTable.StringAt547() + original_thread_size.ToString() + StringTable.StringAt538() + threadCount.ToString() + StringTable.StringAt548() + returnCount.ToString());
                }

                // Restores the paused state captured before the resize.
                _pqTransactionItems.SetBlocked(original);
            }
            return returnCount;
        }

        public int Enqueue(Packet item)
        {
            int iJobId = 0;

            // A stopped pool rejects work and returns -1 instead of a job id.
            if (stop)
                return -1;

            int queueCount = 0;

            lock (_pqTransactionItems)
            {
                // Marks the pool busy before the item becomes visible to workers.
                _mrevIsAllDone.Reset();

                iJobId = iWorkQueueId;
                iWorkQueueId++;
                item.SetJobId(iJobId);
                // Counts this item toward _prev_itemsInQueue, which lets ExecuteJob recognise the
                // move to an empty queue.
                _prev_itemsInQueue++;
            }
            // Queued outside the lock, after the id has been stamped on the packet.
            _pqTransactionItems.Enqueue(item);

            lock (_pqTransactionItems)
            {
                queueCount = _pqTransactionItems.QueuedCount();
            }

            Logger.Debug(StringTable.StringAt549() + item.GetOwnerId().ToString() + StringTable.GetString319() + item.GetJobId().ToString() + StringTable.GetString35() + item.GetName() + StringTable.StringAt550() + _workers.Count.ToString() + StringTable.StringAt551() + queueCount.ToString());

            return iJobId;
        }

        public bool IsRunning()
        {
            if (stop)
                return false;
            return true;
        }

        /// <summary>
        /// Queue size seen after the last finished job, raised by Enqueue. ExecuteJob signals idle
        /// only when this was positive and the queue is now empty.
        /// </summary>
        int _prev_itemsInQueue;

        public void Shutdown()
        {
            Logger.Debug(StringTable.StringAt552());
            if (stop)
            {
                Logger.Debug(StringTable.StringAt553());
                return;
            }

            Logger.Debug(StringTable.StringAt554() + this.RemoveFinishedWorkers().ToString() + StringTable.GetString246());
            // Setting stop ends each RunWorker loop after its current TryProcessNext and makes
            // Enqueue refuse new items.
            stop = true;
            Thread.Sleep(20);

            // The order is: stop flag, stop requests, queue release, unbounded joins, then
            // clearing the list. Shutdown returns only after every listed worker has joined.
            _workers.ForEach(delegate (WorkerThread worker)
            {
                worker.RequestStop();
            });

            Logger.Debug(StringTable.StringAt555());

            _pqTransactionItems.Release();

            Logger.Debug(StringTable.StringAt556() + this.RemoveFinishedWorkers().ToString() + StringTable.GetString246());
            _workers.ForEach(delegate (WorkerThread worker)
            {
                worker.Join();
            });

            Logger.Debug(StringTable.StringAt557());
            _workers.Clear();

            Logger.Debug(StringTable.StringAt558());
        }

        /// <summary>
        /// This will await until workers are completly done to an optional point in time (when no more work to do)
        /// </summary>
        public void WaitForIdle()
        {
            // Returns at once if the queue is empty. Otherwise it waits up to 60 seconds for the
            // idle event; on timeout it logs a warning and returns without throwing, so the caller
            // gets no result that tells the two outcomes apart.
            int remaining = 0;
            lock (_pqTransactionItems)
            {
                remaining = _pqTransactionItems.Count();
            }

            if (remaining == 0)
                return;

            if (!_mrevIsAllDone.WaitOne(60000, false))
            {
                Logger.Warn(StringTable.StringAt559());
                return;
            }

            Logger.Debug(StringTable.StringAt560());
        }

        protected void RunWorker(WorkerThread worker)
        {
            bool executed = false;

            // The loop exits only when stop becomes true; a BreakNow result from TryProcessNext
            // does not end it.
            while (stop == false)
            {
                executed = false;
                TryProcessNext(worker, out executed); // no need to do anything between calls
            }
        }

        /// <summary>
        /// Makes one scheduling pass for a worker. Under the queue lock it peeks at the head
        /// packet, gathers the pool size, queue length, this worker's running count and related
        /// running jobs, and decides whether to take the packet. A taken packet is dequeued inside
        /// the lock but executed outside it. Returns BreakNow, which starts as the stop flag and is
        /// raised by two of the decline branches.
        /// </summary>
        protected bool TryProcessNext(WorkerThread worker, out bool executed)
        {
            Packet oQueueObject = new Packet();
            bool handleObjectReturn = false;

            executed = false;

            bool BreakNow = stop;

            // dont do anything in here that could take any time. Only manage queue, then release lock on the queue.
            JobMetrics aRTTIMasterContext = null;

            if (!BreakNow)
            {
                lock (_pqTransactionItems)
                {
                    // Defaults used when the queue is empty: parallelism 1 and no related running
                    // jobs.
                    int parallelism = 1;
                    int thisWorkerMaxThreads = this.RemoveFinishedWorkers();
                    int queueCount = _pqTransactionItems.QueuedCount();
                    int myRunningCount = worker.RunningCount();
                    int numRunningSameMasterTTIContext = 0;
                    int numRunningDependentJobs = 0;

                    bool is_job_end = false;

                    // Only peeks here. The packet is removed later by TryDequeue if this pass
                    // decides to take it.
                    handleObjectReturn = _pqTransactionItems.Peek(ref oQueueObject);
                    if (handleObjectReturn)
                    {
                        parallelism = oQueueObject.parallelism;
                        aRTTIMasterContext = oQueueObject.GetMetrics();
                        if (aRTTIMasterContext != null)
                        {
                            // Refreshes the packet's metrics before reading how many jobs in the
                            // same context are running.
                            aRTTIMasterContext.Refresh();
                            numRunningSameMasterTTIContext = aRTTIMasterContext.RunningCount();
                        }

                        // Parallelism below 1, including 0 or negative values from the packet, is
                        // treated as 1.
                        if (parallelism < 1)
                            parallelism = 1;

                        is_job_end = oQueueObject.OperType == Packet.MarkerKind.VIRT_TTI_JOB_END;
                    }

                    if (!handleObjectReturn)
                    {
                        parallelism = 1;
                    }

                    // For a job-end marker, counts the queued packets that share its owner id,
                    // starting from 1. With only one item queued, the enumeration is skipped.
                    if (is_job_end)
                    {
                        numRunningDependentJobs = 1;
                        if (queueCount > 1)
                        {
                            numRunningDependentJobs = _pqTransactionItems.Enumerate(new JobQueue<Packet>.EnumHandler(delegate (Packet queued, int iIndex, int iMax)
                            {
                                Logger.Debug(StringTable.CachedString2470() + queued.GetOwnerId().ToString() + StringTable.GetString319() + queued.GetJobId().ToString() + StringTable.CachedString2471() + oQueueObject.GetOwnerId().ToString() + StringTable.GetString319() + oQueueObject.GetJobId().ToString() + StringTable.CachedString2472() + iMax.ToString());
                                // The callback scores 1 for each queued packet with the head's
                                // owner id and 0 otherwise, and Enumerate's result replaces the
                                // initial 1.
                                if (queued.GetOwnerId() != oQueueObject.GetOwnerId())
                                    return 0;
                                return 1;
                            }));
                        }
                    }

                    {
                        string sDebug = StringTable.StringAt561() + myRunningCount.ToString() + StringTable.GetString93() + thisWorkerMaxThreads.ToString() + StringTable.StringAt562() + queueCount.ToString() + StringTable.StringAt563() + parallelism.ToString() + StringTable.StringAt564() + is_job_end.ToString() + StringTable.StringAt565() + numRunningSameMasterTTIContext.ToString() + StringTable.StringAt566() + numRunningDependentJobs.ToString() + StringTable.StringAt567() + oQueueObject.GetOwnerId().ToString() + StringTable.GetString319() + oQueueObject.GetJobId().ToString();

                        // A job-end marker is held back while more than one related job counts as
                        // running or queued. For example, one running job in its metrics plus one
                        // dependent gives 2 and defers it.
                        if (numRunningSameMasterTTIContext + numRunningDependentJobs > 1)
                        {
                            // this is a "job_end"
                            if (is_job_end == true)
                            {
                                // reset this worker so that the end occurs when there is only 1 item left
                                if (queueCount == 1)
                                {
                                    // allow the end to occur when this is the final remaining item. This worker not being there forces a limbo.
                                    handleObjectReturn = false;
                                }
                                else
                                {
                                    // Takes the marker from the head and re-queues it through
                                    // Enqueue. The idle event is reset because the queue is
                                    // non-empty again, and this worker takes nothing this pass.
                                    handleObjectReturn = _pqTransactionItems.TryDequeue(out oQueueObject);
                                    _mrevIsAllDone.Reset();
                                    _pqTransactionItems.Enqueue(oQueueObject);
                                    handleObjectReturn = false;
                                    Logger.Debug(StringTable.StringAt568() + oQueueObject.GetJobId().ToString() + StringTable.StringAt569() + sDebug);
                                }
                            }
                        }

                        // For an available packet, parallelism is compared with the pool size.
                        // Equal means take the packet. Below means decline, and BreakNow is raised
                        // when this worker's running count plus one exceeds parallelism. Above
                        // means grow the pool to parallelism and take the packet. Examples: a pool
                        // of 1 with parallelism 1 takes it; a pool of 3 with parallelism 2
                        // declines; a pool of 1 with parallelism 4 grows to 4 workers and takes
                        // it.
                        if (!handleObjectReturn || handleObjectReturn && parallelism == thisWorkerMaxThreads)
                        {
                            // With nothing to take, the same BreakNow rule applies, but only when
                            // no job in the head's metrics context is running.
                            if (!handleObjectReturn && numRunningSameMasterTTIContext == 0 && parallelism < thisWorkerMaxThreads && myRunningCount + 1 > parallelism)
                            {
                                handleObjectReturn = false;
                                BreakNow = true;
                                // audience awareness
                                Logger.Debug(StringTable.StringAt570() + sDebug);
                            }
                        }
                        else if (parallelism < thisWorkerMaxThreads && myRunningCount + 1 > parallelism)
                        {
                            Logger.Debug(StringTable.StringAt571() + sDebug);
                            handleObjectReturn = false;
                            BreakNow = true;
                        }
                        else if (parallelism < thisWorkerMaxThreads)
                        {   // audience awareness
                            Logger.Debug(StringTable.StringAt572() + sDebug);
                            handleObjectReturn = false;
                        }
                        else if (parallelism > thisWorkerMaxThreads)
                        {   // audience awareness
                            Logger.Debug(StringTable.StringAt573() + sDebug);

                            // Grows while still holding the queue lock. handleObjectReturn stays
                            // true, so this worker takes the packet.
                            this.GrowWorkers(StringTable.StringAt574(), parallelism);
                        }
                    }

                    if (handleObjectReturn)
                    {

                        // Dequeues the head peeked above. A failure is logged as an error and
                        // nothing runs.
                        handleObjectReturn = _pqTransactionItems.TryDequeue(out oQueueObject);
                        if (!handleObjectReturn)
                        {
                            Logger.Error(StringTable.StringAt575());
                        }
                    }
                }

                if (handleObjectReturn)
                {
                    executed = true;
                    // Execute is bracketed by BeginJob, metrics Begin and End for the job id, and
                    // the is_executing flag. Execute receives this worker's running count and the
                    // pruned pool size.
                    worker.BeginJob();
                    if (aRTTIMasterContext != null)
                        aRTTIMasterContext.Begin(oQueueObject.GetJobId());
                    oQueueObject.is_executing = true;
                    _pqTransactionItems.Execute(worker, oQueueObject, worker.RunningCount(), this.RemoveFinishedWorkers());
                    oQueueObject.is_executing = false;
                    if (aRTTIMasterContext != null)
                        aRTTIMasterContext.End(oQueueObject.GetJobId());
                }
                else
                {
                    if (!BreakNow)
                    {
                        // A pass that takes nothing sleeps 3 ms before RunWorker calls again,
                        // unless BreakNow was raised, in which case it returns without sleeping.
                        Thread.Sleep(3);
                    }
                }
            }
            return BreakNow;
        }

        /// <summary>
        /// Enumerate all workers and the work they have queued
        /// </summary>
        /// <param name="enumForCount"></param>
        public int CountMatching(ItemPredicate enumForCount)
        {
            // Runs the caller's predicate over the queued packets under the queue lock and returns
            // the total that Enumerate reports.
            int enumFinalCount = 0;
            lock (_pqTransactionItems)
            {
                enumFinalCount = _pqTransactionItems.Enumerate(new JobQueue<Packet>.EnumHandler(enumForCount));
            }

            return enumFinalCount;
        }

        public void Dispatch(object sender, ElapsedEventArgs2<Packet> e)
        {
            // With no executor installed, the job is logged and dropped. ExecuteJob is skipped, so
            // the packet is not marked completed and the idle event is not set here.
            if (_appJHFunc == null && _appJHNewFunc == null)
            {
                Logger.Error(StringTable.StringAt576() + _name);
                return;
            }

            ExecuteJob(sender, e);
        }

        internal void ExecuteJob(object sender, ElapsedEventArgs2<Packet> e)
        {
            int enumOut = 0;
            int iJobsExecuted = 0;

            WorkerThread worker = null;

            // The worker is optional in the event args. Without it, the executed-job count stays 0
            // and TransactionMeta.JobsExecuted is not set.
            if (e.GetWorker() != null)
            {
                worker = (WorkerThread)e.GetWorker();
                iJobsExecuted = worker.JobsExecuted();
            }

            lock (_pqTransactionItems)
            {
                enumOut = _pqTransactionItems.Count();
            }
            Logger.Debug(StringTable.StringAt577() + _name + StringTable.StringAt578() + e.GetThreadIndex().ToString() + StringTable.StringAt436() + e.GetItem().GetOwnerId().ToString() + StringTable.StringAt579() + e.GetItem().GetJobId().ToString() + StringTable.StringAt580() + enumOut.ToString() + StringTable.StringAt581() + e.GetThreadIndex().ToString() + StringTable.GetString93() + e.GetThreadCount().ToString());

            Logger.Info(StringTable.StringAt582() + e.GetThreadIndex().ToString() + StringTable.GetString93() + e.GetThreadCount().ToString() + StringTable.GetString234() + iJobsExecuted.ToString() + StringTable.StringAt583() + e.GetItem().GetJobId().ToString() + StringTable.StringAt584() + e.GetItem().parallelism.ToString());
            // When both executors are set, the JobExecutor wins and the context variant is never
            // called.
            if (_appJHFunc != null)
            {
                _appJHFunc(e.GetItem().GetJobId(), e.GetItem());
            }
            else if (_appJHNewFunc != null)
            {
                // The TransactionMeta is disposed by using as soon as the executor returns, so any
                // reference kept past the call points to a disposed object.
                using (TransactionMeta oParams = new TransactionMeta())
                {
                    oParams.ThreadCount = e.GetThreadCount();
                    oParams.ThreadIndex = e.GetThreadIndex();
                    oParams.iJobId = e.GetItem().GetJobId();

                    if (worker != null)
                        oParams.JobsExecuted = worker.JobsExecuted();

                    _appJHNewFunc(e.GetItem(), oParams);
                }
            }

            lock (_pqTransactionItems)
            {
                enumOut = _pqTransactionItems.Count();
            }
            Logger.Debug(StringTable.StringAt585() + _name + StringTable.StringAt586() + e.GetThreadIndex().ToString() + StringTable.StringAt587() + e.GetItem().GetOwnerId().ToString() + StringTable.GetString319() + e.GetItem().GetJobId().ToString() + StringTable.StringAt588() + enumOut.ToString());

            lock (_pqTransactionItems)
            {
                // Completion bookkeeping runs under the queue lock so it does not interleave with
                // Enqueue's counter update.
                e.GetItem().SetCompleted(true);
                int newCounter = _pqTransactionItems.Count();

                // Signals idle only on the move from a non-empty to an empty queue. After Enqueue
                // raises the counter to 1 and the only job finishes, newCounter is 0, so the event
                // is set and the completion callback runs with that job.
                if (_prev_itemsInQueue > 0 && newCounter == 0)
                {
                    _mrevIsAllDone.Set();
                    Logger.Debug(StringTable.StringAt589() + _name + StringTable.StringAt590() + e.GetThreadIndex().ToString() + StringTable.GetString260() + e.GetThreadCount().ToString());

                    if (_appAWCFunc != null)
                    {
                        _appAWCFunc(e.GetItem().GetJobId(), e.GetItem());
                    }
                }
                else
                {
                    Logger.Debug(StringTable.StringAt591() + _name + StringTable.StringAt592() + _pqTransactionItems.Count().ToString());
                    // Items remain, so the pool stays marked busy.
                    _mrevIsAllDone.Reset();
                }
                // Remembers the current queue size for the next completion's comparison.
                _prev_itemsInQueue = newCounter;
            }
        }

        public void HandleJobError(object sender, ElapsedHandler error)
        {
            // Does nothing unless an error handler was supplied. Otherwise it clears the packet's
            // executing flag, ends its metrics entry for the job id, and forwards the job id,
            // packet and error to the handler.
            if (_appJEHFunc != null)
            {
                Packet ti = (Packet)error.GetItem();
                if (ti != null)
                {
                    ti.is_executing = false;

                    JobMetrics rTTIMasterContext = ti.GetMetrics();
                    if (rTTIMasterContext != null)
                        rTTIMasterContext.End(ti.GetJobId());

                    _appJEHFunc(ti.GetJobId(), ti, error);
                }
            }
        }
    }
}
