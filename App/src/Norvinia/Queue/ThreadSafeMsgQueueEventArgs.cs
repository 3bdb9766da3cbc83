/*
 * Holds the event arguments for ThreadSafeMsgQueue. One type carries the item being processed and
 * an optional reference object; the other carries an exception and an optional reference object.
 */
using System;
using System.Collections.Generic;

using Norvinia.Diagnostics;

namespace Norvinia.Queue
{
    public class ThreadSafeMsgQueueEventArgs <T> : EventArgs
    {
        protected T _queueItem;
        protected object _refObj;
        public T queueItem
        {
            get { return _queueItem; }
        }
        public object RefObj
        {
            get { return _refObj; }
        }

        public ThreadSafeMsgQueueEventArgs( T queueItem)
        {
            this._queueItem = queueItem;
        }
         public ThreadSafeMsgQueueEventArgs( T queueItem, object refObj)
        {
            this._queueItem = queueItem;
            this._refObj = refObj;
        }
    }

    public class ThreadSafeMsgQueueExceptionEventArgs : EventArgs
    {
        protected Exception exception;
        protected object _refObject;

        /// <summary>
        /// Each constructor logs the full exception text at error level as soon as the args are
        /// created.
        /// </summary>
        public ThreadSafeMsgQueueExceptionEventArgs(Exception e)
        {
            Trace.Error ("ThreadSafeMsgQueueExceptionEventArgs: "+e.ToString());
            this.exception = e;
        }
        public ThreadSafeMsgQueueExceptionEventArgs(Exception e, object refObj)
        {
            Trace.Error("ThreadSafeMsgQueueExceptionEventArgs: " + e.ToString());
            this.exception = e;
            this._refObject = refObj;
        }

        public Exception Exception
        {
            get { return exception; }
        }
        /// <summary>
        /// TextTransactionProcessingQueue.WorkException casts this to the TextTransactionItem that
        /// was being processed.
        /// </summary>
        public object RefObject
        {
            get { return _refObject; }
        }

    } // End class ThreadSafeMsgQueueExceptionEventArgs

}
