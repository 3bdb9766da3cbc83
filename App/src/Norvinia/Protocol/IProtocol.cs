namespace Norvinia.Protocol
{
using System;
using Norvinia.Protocol.Transaction;
using System.Collections.Generic;

/*****************************************************************************
 * Abstract class to be implemented by individual protocol implementations.
 * 
 * rev 2019.11 changed to use generics (List<byte>) instead of Vector
 *             for internal lists
 *****************************************************************************/

       /// <summary>
       /// Abstract class representing a lower level data frame send over one network connection in the context of a higher level protocol
       /// </summary>
       public abstract class IProtocolFrame
       {
       }


	   /// <summary>
	   /// Base for protocol implementations: incoming bytes accumulate in _receivedDataBuffer, and
	   /// events go out through one replaceable callback.
	   /// </summary>
	   public  abstract class IProtocol {
         
          public enum cbType {
            RECEIVE_TRN_ITEM = 0,
            ACTIVITY_SEEN = 0x1, //we are connected; this is just to let you know that things are happening.
            QUERY_IS_ABORTED = 0x2//transport has timed out waiting for an ACK/NAK; protocol can cancel any waiting transport
          }

          public delegate int ProtocolCallback(cbType cbReason, object o, TransactionItem ti);
	      
	   protected Norvinia.Protocol.Transaction.TransactionItem.sendData _defaultSendFunc;
	   
	   protected List<byte> _receivedDataBuffer = new List<byte>(); //this is never done virtual: we always use the list here
  
	   private ProtocolCallback _protocolCallback = NullProtocolCbHandler;

	   protected String _traceName = "noname";
	   protected String _traceMedia = "noname";

	   protected IProtocol() { }

           /// <summary>
           /// This starts at construction, so the elapsed time counts from creation until the first
           /// upstream event.
           /// </summary>
           private DateTime _dtLastUpStreamEvent = DateTime.Now;

	   //default callback if we aren't passed one--do nothing
	   private static int NullProtocolCbHandler(cbType cbReason, object o, TransactionItem ti)
	   { return 0; }
	  
           //The name is often used for tracing, that it goes in front of
           //system-generated subtype names to build another type name
           public abstract String Name
           {
              get;
           }
           /** ---------------
            * Asks the protocol if it belongs to those that encode
            * binary data into text strings (used by Rest server)
            * 
            * ---------------*/
          public abstract bool IsTextProtocol();  
          
           /// <summary>
           /// The handler must not be null, because MakeCallBack invokes it without a check.
           /// </summary>
           public virtual void SetCallBackHandler(ProtocolCallback handler)
           {
             _protocolCallback = handler;
           }
	   
	   public void SetDefaultSendFunction(TransactionItem.sendData sendFunc)
	   {
		_defaultSendFunc = sendFunc;
	   }
	   
	   
           public void SetTraceName(String tracename)
           {
              _traceName = tracename;
           }
           
           public String GetTraceName()
           {
              return _traceName;
           }
           
           
           public void SetMediaTraceName(String tracename)
           {
              _traceMedia = tracename;
           }
           public String GetMediaTraceName()
           {
              return _traceMedia;
           }
           

           protected int MakeCallBack(cbType cbReason, Norvinia.Protocol.Transaction.TransactionItem ti)
           {
              // The sender is always this protocol instance, passed as the object argument.
              var iRetcb = _protocolCallback(cbReason, this, ti);
              return iRetcb;
           }

           protected void MarkUpStreamEventSeen()
           {
              // The timestamp is set before the callback, so a handler that reads
              // GetMsSinceLastUpstreamEvent sees roughly zero.
              _dtLastUpStreamEvent = DateTime.Now;
			  //now issue a callback to whoever needs to know that the media is healthy
			  MakeCallBack(cbType.ACTIVITY_SEEN, null); 
           }

           public int GetMsSinceLastUpstreamEvent()
           {
              // This uses wall-clock time, and the int result covers up to int.MaxValue ms, about
              // 24.8 days.
              return (int)DateTime.Now.Subtract(_dtLastUpStreamEvent).TotalMilliseconds;
           }

	   //every protocol needs to dump bytes now pending on the receive buffer here, where we manage them, and try to
	   //parse reception events.  every protocol must implement this function.
	   public void ReceiveIncomingData(List<byte> data)
       {
           // An empty list adds nothing and skips parsing, but a null list throws here.
           if (data.Count > 0)
           {
               // The bytes are appended before parsing, so ProcessDataBuffer sees them together
               // with any earlier partial data.
               _receivedDataBuffer.AddRange(data);
               ProcessDataBuffer();
           }
       }
	   public abstract void ProcessDataBuffer();
	   
	   //function to execute a single transaction item
	   //jobid is if we use this for multiple queues (we don't any more really)
	   public abstract TransactionItem ExecuteTransactionItem(int iJobId, TransactionItem ti);
	}//class IProtocol
	   
	   
	}//namespace
