using System;
using System.Collections.Generic;
using System.Threading;

using Norvinia.Diagnostics;

namespace Norvinia.Queue
{
	/// <summary>
	/// 20140217: Raw implementation of the ThreadSafeMsgQueue
	/// totally NOT optimized.
	/// </summary>
	/// <typeparam name="T">Type of the contents in this queue</typeparam>
	public class ThreadSafeMsgQueue<T>
	{
		public delegate void ProcessItemDlgt(object sender, ThreadSafeMsgQueueEventArgs<T> args);
		public event ProcessItemDlgt OnProcessItem;

		public delegate void QueueItemProcessingExceptionDlgt(object sender, ThreadSafeMsgQueueExceptionEventArgs args);
		public event QueueItemProcessingExceptionDlgt OnProcessItemException;

		protected Queue<T>			_itemQueue;
		protected AutoResetEvent	_waitProcess;
		protected bool stop;

		/// <summary>
		/// Public Contructor
		/// </summary>
		public ThreadSafeMsgQueue()
		{
			_itemQueue = new Queue<T>();
			_waitProcess = new AutoResetEvent(false);
		}

		public bool IsEmpty
		{
			get
			{
				return _itemQueue.Count == 0;
			}
		}

		/// <summary>
		/// <para>Gets the size of the queue.</para>
		/// DirectCount property
		/// </summary>
		public int Count
		{
			get
			{
				return _itemQueue.Count;
			}
		}


		protected bool _processingEnabled = true;

		/// <summary>
		/// Posts a message to the back of the queue.
		/// Will succeed even if processing is disabled.
		/// </summary>
		/// <param name="queueItem"></param>
		public void Post(T queueItem)
		{
			lock (_itemQueue)
			{
				_itemQueue.Enqueue(queueItem);
			}

			if (_processingEnabled)
			{
				_waitProcess.Set();	// Not exactly efficient
									// but the best way to communicate with the other
									// thread which one and possibly checks the item count
			}
		}


		/// <param name="enable">Sets or resets the processing ability.</param>
		public void EnableProcessing(bool enable)
		{
			bool iExPrcssng = _processingEnabled;
			int iQItems = 0;

			lock (_itemQueue)
			{
				_processingEnabled = enable;
				iQItems = _itemQueue.Count;
            }


			if (_processingEnabled != iExPrcssng && iQItems > 0)
			{
				_waitProcess.Set();	// Not exactly efficient
									// but the best way to communicate with the other
									// thread which one and possibly checks the item count
			}
		}


		/// <summary>
		/// Enqueues a message to the back of the queue.
		/// Will succeed even if processing is disabled.
		/// </summary>
		/// <param name="queueItem"></param>
		public void Enqueue(T queueItem)
		{
			Post(queueItem);
		}


		/// <summary>
		/// Clears the work queue.
		/// </summary>
		public void Clear()
		{
			lock (_itemQueue)
			{
				_itemQueue.Clear();
			}

			if (_processingEnabled)
			{
				_waitProcess.Set();	// Not exactly efficient
									// but the best way to communicate with the other
									// thread which one and possibly checks the item count
			}
		}


		/// <summary>
		/// <para>Gets the size of the queue.</para>
		/// </summary>
		/// <returns>An integer representing the size.</returns>
		public int GetQueueSize()
		{
			return _itemQueue.Count;
		}


		/// <summary>
		/// Thread safe way to wait for new items for a time out in ms
		/// </summary>
		/// <param name="timeoutMs"></param>
		/// <returns>true if an item is available or was signalled within the timeout</returns>
		public bool WaitForItem(int timeoutMs)
		{
			if (GetQueueSize() > 0)
			{
				return true;
			}

			return _waitProcess.WaitOne(timeoutMs, false);
		}




		/// <summary>
		/// Thread Safe method for dequeing the next available item.
		/// The return value tells if an item was dequeued.
		/// </summary>
		/// <returns>true if an item was dequeued</returns>
		public bool TryDequeue(out T queueItemOut)  // #Net40 feature provided for compatibility
		{
			T queueItem = default(T);
			bool ret = GetNextItem(ref queueItem);
			queueItemOut = queueItem;
			return ret;
		}


		/// <summary>
		/// Thread Safe method for dequeing the next available item.
		/// The return value tells if an item was dequeued.
		/// </summary>
		/// <returns>true if an item was dequeued</returns>
		public bool GetNextItem(ref T queueItem)
		{
			bool retVal = false;

			retVal = false;

			lock (_itemQueue)
			{
				if (_itemQueue.Count > 0 && _processingEnabled == true)
				{
					queueItem = _itemQueue.Dequeue();
					retVal = true;
				}
			}

			return retVal;
		}


		/// <summary>
		/// Gets the next available item and processes it.
		/// If an item is dequeued the OnProcessItem event will be fired,
		/// an exception during processing fires OnProcessItemException.
		/// </summary>
		/// <returns>true if an item was processed</returns>
		public bool ProcessNextEvent()
		{
			bool retVal = false;
			T queueItem = default(T);

			retVal = false;

			lock (_itemQueue)
			{
				if (_itemQueue.Count > 0 && _processingEnabled == true)
				{
					queueItem = _itemQueue.Dequeue();
					retVal = true;
				}
			}

			if (retVal)
			{
				try
				{
					IntOnProcessItem(new ThreadSafeMsgQueueEventArgs<T>(queueItem) );
				}

				catch (Exception ex)
				{
					IntOnItemProcessingException(new ThreadSafeMsgQueueExceptionEventArgs(ex, queueItem) );
				}
			}

			return retVal;
		}


		/// <summary>
		/// Processes all currently available events, usually only used for testing purposes.
		/// </summary>
		/// <remarks>May process more events, if something is added very quickly.</remarks>
		/// <returns>The number of processed events</returns>
		public int ProcessAllAvailableEvents()
		{
			int retVal = 0;
			bool isContinue = false;

			do
			{
				isContinue = ProcessNextEvent();

				if (isContinue)
				{
					++retVal;
				}
			}

			while (isContinue != false);

			return retVal;
		}


		/// <summary>
		/// Fires the OnProcessItem event for a dequeued item.
		/// </summary>
		/// <param name="workEventArgs"></param>
		protected virtual void IntOnProcessItem(ThreadSafeMsgQueueEventArgs<T> workEventArgs)
		{
			if (OnProcessItem != null)
			{
				OnProcessItem(this, workEventArgs);
			}
		}


		/// <summary>
		/// When the queue processes items it may happen, that an exception occurs.
		/// Fires the OnProcessItemException event.
		/// </summary>
		/// <param name="workExceptionArgs"></param>
		protected virtual void IntOnItemProcessingException(ThreadSafeMsgQueueExceptionEventArgs workExceptionArgs)
		{
			if (OnProcessItemException != null)
			{
				OnProcessItemException(this, workExceptionArgs);
			}
		}
	}
}
