using System;
using Norvinia.Conversions;
using System.Collections.Generic;
using Norvinia.Diagnostics;
using System.Threading;

namespace Norvinia.Protocol.Transaction
{
      /** Represents a binary data blob transaporting a value.
       * It may contain an identifier (*dataId*) and if created via,
       * SetDataId it will also prepend it
       * 
       * All accesses are byte arrays with inherent length indication
       **/
      public class BinaryDataAtom
      {
          //**********Data members*******************
          public List<Byte> Data;
         //MEMO PUSH--the idea is, if you give this thing the object you refer to with the data,
         //it will hold onto them, so you can refer back when you process the return value, to update the ux, etc.
          private Object _refobject;

   //This is the protocol data ID, which was already part of the DataPoint in the binary oriented data model predecessor Mayfly
          private String _dataId;

          //This is an UNOFFICIAL index on the point number.  This is a bit ugly, but in the interest of
          //good code mgmt, we are going to FTM add it to the BinaryDataAtom until some clever person can come up with an 
          //obvious better simple way of accomplishing the same.  The only place I can see where this
          //would be of use is in the Norvinia.Mqtt.WorkPool.Excute where in the case of a SET, we need to be
          //able to update the value in the DIC cache WITH OUT much stipulation, and we can look this up
          private int _arrIdx;

          //This is an UNOFFICIAL operation on the item.  This is a bit ugly, but in the interest of
          //good code mgmt, we are going to FTM add it to the BinaryDataAtom until some clever person can come up with an 
          //obvious better simple way of accomplishing the same. It works exactly in thesame way as _arrIdx for the same reason.
          private String _itemOp;

          //**********Public members*******************
          public string Opt1;
          public string OptErrorMsg;
          public string origfrom;
          public string origto;
          public string OvrdFrom;
          public string OvrdTo;
          public string OvrdAddr;
          public string CommonOp;

          public int OptDelayMs;
          public int Retries;
          public int Repeats;

          //transport layer:  frame timing characteristics
          //These are estimates, used if not otherwise set by the protocol, but you can set them for certain transactions that take longer, etc
          //when not positive, these estimates are in fact used on the L2
          public int TrnDurationMs;  // millisecs to travel across network from end to end
          public int AckDurationMs;  // millisecs to transmit an acknowledge back to here
          public int TrnTimeoutMs;  // millisecs to wait before assuming failure
          public int TranspFrameEndTmoMs; //(DIA only) interword timeout time since last rx character

          //base protocol generic operation type
          TransactionItem.trnOperType ProtoTrnType;
                   
          //used for : 
          // DIA,IP,UDP: msec before we assume nothing is coming
          //         FOR IP and UDP this is set in a timing loop by the transport, but is not really needed
          //         for DIA, we use this to set the Serial Port inter-character timeout so that a serial
          //         read will time out IF the next character is not here within this time 
          //CBUS: packet LENGTH requested on read
          //LOPRO: not used
          public int ProtoOpt;
          
          //->This is the protocol option PARAMETER
          //         DIA: Address of a specific device on the bus (applicable for RS485 mode, default: 1).
          //CBUS: node number to send it to
          //       Additionally, if the ProtoOpt field is among the CBUS "OPT" ones, and the
          //        ProtoOptPar is zero, we will fill this field in with the next sequence number
          //        for the transaction, so that the response will be matched to this request.
          //LOPRO: not used
          public int ProtoOptPar;
          
          //for the UDP, TCP and IP protocol, we need to override the FROM and TO fields sometimes, since all of the
          //server code (REST server for example) expects death strings in FROM/TO.  This is where we put what the text
          //for this operation was:
          
          public DataEncoding DataEncodingInfo;

          //**********Constructors*******************
          protected void _Init()
          {
              _arrIdx = -1;
                DataEncodingInfo = DataEncoding.BinASCHEX;
                ProtoTrnType = TransactionItem.trnOperType.NOT_SET;
                if (this.ProtoTrnType == TransactionItem.trnOperType.NOT_SET) { ProtoTrnType = TransactionItem.trnOperType.NOT_SET; }
                this.ProtoOpt = 0;
                this.ProtoOptPar = 0;

                this.TrnTimeoutMs = 0;
                this.TranspFrameEndTmoMs = 0;

                this.Retries = 0;
                this.Repeats = 0;
          }  
                
          public BinaryDataAtom()
          {
              this._Init();
          }

          public BinaryDataAtom(BinaryDataAtom prevDataAtom)
          {
				this._Init(); //get the defaults here. then copy
				
				this.DataEncodingInfo = prevDataAtom.DataEncodingInfo;
				//MEMO PUSH : Copy the referred-to object pointer as well
				this._refobject = prevDataAtom._refobject;

				this._dataId = prevDataAtom._dataId;

				this.OptErrorMsg = prevDataAtom.OptErrorMsg;

				this.OvrdFrom = prevDataAtom.OvrdFrom;
				this.OvrdTo = prevDataAtom.OvrdTo;
                this.OvrdAddr = prevDataAtom.OvrdAddr;

                this._arrIdx = prevDataAtom._arrIdx;

				this.Data = null; //reset it any way, in case we don't have any data to copy in this case

				this.ProtoOptPar = prevDataAtom.ProtoOptPar;
				this.ProtoOpt = prevDataAtom.ProtoOpt;

				//let's copy these too: they are text attriobutes of the VALUE that can be passed around
				this.origfrom = prevDataAtom.origfrom;
				this.origto = prevDataAtom.origto;

                this.TrnTimeoutMs = prevDataAtom.TrnTimeoutMs;
                this.TranspFrameEndTmoMs = prevDataAtom.TranspFrameEndTmoMs;
                this.Retries = prevDataAtom.Retries;
                this.Repeats = prevDataAtom.Repeats;

				if (prevDataAtom.Data != null)
				{
					this.Data = new List<Byte>();

					foreach (Byte b in prevDataAtom.Data)
					{
						this.Data.Add(b);
					}
				}
          }//copy constructor
          
          /** Create from a binary array.  It is understood that this is
           * not "spawned" from an original text array
           * */
          public BinaryDataAtom(String dataId, List<Byte> data) : base()
          {
      		this._Init(); //get the defaults here. then copy
      		this.DataId = dataId;
      	   	this.Data = data;
      	   	this._refobject = null;
         }
          
         public BinaryDataAtom(String dataId, List<Byte> data, Object objRef) : base()
          {
      		this._Init(); //get the defaults here. then copy
      		this.DataId = dataId;
      	   	this.Data = data;
      	   	this._refobject = objRef;
         }

         //constructor with no data, for when request is copied for response
          public BinaryDataAtom(String dataId) : base()
          {
          	 this._Init(); //get the defaults here. then copy
             this.DataId = dataId;
             this.Data = new List<Byte>();
             this._refobject = null; 
         }
          
         //**********Accessors*******************
          public String DataId
          {
              set { _dataId = value; }
              get { return _dataId; }
          }
          
          
         public Int32 Length
         {
            get {return Data.Count;}
         }


          //The JSON array index
         public int ArrIdx
         {
             get { return _arrIdx; }
             set { _arrIdx = value; }
         }

         public string ItemOp
         {
             get { return _itemOp; }
             set { _itemOp = value; }
         }
          
         //Getting the data as an array
         public Byte[] ToByteArray()
         {
             return Data.ToArray(); 
         }
         
         //Setting the data as an byte list
         public void SetData(List<Byte> data)
         {
             this.Data = data;
         }
         public String GetDataString()
         {
             return GetDataString(DataEncoding.BinASCHEX);
         }
         
         public String GetDataString(Norvinia.Conversions.DataEncoding encoding)
         {
	        String ds= DataEncodingPresentation.ByteListToString(encoding,Data);
            return ds;
         }
         /// <summary>
		 /// This has the capability to convert an entirely parsed value into a binary. Must be implemented elsewhere, e.g. the DataEncoding class
		 /// All *supported* encodings must be implemented there, for this to work
		 /// </summary>
		 /// <param name="encoding"></param>
		 /// <param name="dataStr"></param>
         public void SetDataString(Norvinia.Conversions.DataEncoding encoding, String dataStr)
         {
             this.Data = DataEncodingPresentation.StringToByteList(encoding,dataStr);
         }
		 
		 /// <summary>
		 /// This returns a JSON-escapable hex string with the DIA standard binary encoding, character "/".
		 /// </summary>
         public String GetJSONDataString()
         {
             return TypeConverter.ListToHexStringEx(Data, Data.Count, "/", true);
         }
		 
		 //returns a JSON-printable/escapable string with the data in it, depending on what it looks like

		 // i.e. if it's text it should be a plain value, otherwise binary

		 //it's only used in the Rest-return string, since other protocols
		 //do have binary JSON that isn't equivalently a text string

       
         public String GetJSONDataString(Norvinia.Conversions.DataEncoding encoding)
         {
            String sOut = "";
            
            if (encoding == DataEncoding.BinASCHEX)
            {
                sOut = TypeConverter.ListToHexStringEx(Data, Data.Count, "/", true);
            }
            else if ((encoding == DataEncoding.Raw) ||  (encoding == DataEncoding.TextASC))
            {
                sOut = TypeConverter.BytesToStringASC(Data.ToArray());
            }
            else if (encoding == DataEncoding.TextUTF8)
            {
                sOut = TypeConverter.BytesToStringUTF8(Data.ToArray());
            }
            return sOut;
         }

         //**********Public methods*******************

        public override String ToString()
        {
            return GetDataString();
        }

                          
         public Object Ref
         {
            set { _refobject = value; }
            get { return _refobject; }
         }
      }
          
      /** A list of zero or more BinaryDataAtom object instances */
      public class TransactionDataList
      {
            //just a vector
            private List<BinaryDataAtom> _dataList = new List<BinaryDataAtom>();
            
            public TransactionDataList()
            {
            }
            
            public List<BinaryDataAtom> List
            {
               get { return _dataList; }
            }
            
            public Int32 Count
            {
               get { return _dataList.Count; }
            }
            
            
            public BinaryDataAtom GetAt(int index)
            {
               if (index < this.Count)
               {
                  return this.List[index];
               }
               else
               {
                  return null;
               }
            }
            
            public void Clear()
            {
               _dataList.Clear();
            }
            
            //dataid is a pointer by string here, so it's done properly to pass a string reference
            public void Add(String dataId, List<Byte> data)
            {
            
               _dataList.Add(new BinaryDataAtom(dataId, data));
            }

            public void Add(String dataId, List<Byte> data, object objRef)
            {
            
               _dataList.Add(new BinaryDataAtom(dataId, data,objRef));
            }
           
            
            public void Add(BinaryDataAtom tda)
            {
            
               _dataList.Add(tda);
            }
            
            
       }//class TransactionDataList
       
       
       public class TransactionItem
       {
       /***
        * Class that represents a unit of transaction, send and expected receive
        * 
        * 
        * *****/
        //constructors
        public TransactionItem() {  }
        
        //for multiple clients feature
        protected int _iWorkQueueId;


        public enum trnOperType //selection method for the transaction.  Use this to even implement your own "get things from here" transport
        {
			/// <summary>
			/// This is not set or set in error
			/// </summary>
            NOT_SET = 0,

			/// <summary>
			/// Request to get data from remote
			/// </summary>
            GET = 1,
			
			/// <summary>
			/// Request to set data with an acknowledgement from the remote
			/// </summary>
            SET = 2,
			
			/// <summary>
			/// Spontaneous or request response with data value
			/// </summary>
            VALUE = 3,
			
			/// <summary>
			/// PING request
			/// </summary>
            PING = 4,
			
			/// <summary>
			/// Some implementations use this for network automation status (e.g. discover nodes)
			/// </summary>
            STATUS = 5,  //dealing with/reporting network automation status
			
			/// <summary>
			/// Spontaneous or request response with an error indication
			/// </summary>
            ERROR = 6,
			
			/// <summary>
			/// Not used as far as I know
			/// </summary>
            DELAYONLY = 7,
			
			/// <summary>
			/// Not used as far as I know
			/// </summary>
            GETALL = 8,
			
			/// <summary>
			/// Used on PU for example to send simulation data through the net
			/// </summary>
            TRANSP = 9
        }

        public enum trnType	//spontaneous streaming data; request; response; error notifcation; etc
        {
			/// <summary>
			/// This is not set or set in error
			/// </summary>
            NOT_SET = 0,
            
			/// <summary>
			/// Request to get data from remote
			/// </summary>
            REQUEST = 1,
            
			/// <summary>
			/// Spontaneous or request response with data value
			/// </summary>
            RESPONSE = 2,
            
			/// <summary>
			/// Unsolicited message, looks like a value
			/// </summary>
            SPONTANEOUS = 3,
            
			/// <summary>
			/// Spontaneous or request response with an error indication
			/// </summary>
            ERRORNOTIF = 4,

			/// <summary>
			/// Plain item of no given kind
			/// </summary>
            UNSPECIFIED = 5
        }
        protected trnType _trnType;

        /// <summary>
        /// Attribute that shows wha the intent of this qtn item is (e.g. a GET anbd its response)
        /// </summary>
        public trnOperType OperType;
        /// <summary>
        /// Set this if you started with a text request and are processing it down through the stack
        /// this way the remote-most protocol (e.g. DIA) can tell whether it should
        /// pass its response back up or not i.e. we did not request it
        /// </summary>
        TextTransactionItem _iRelatedTextTransactionItem;
        public BinaryDataAtom refBda;
        
        //set in STACKBASED protocols that actually contain data, when data shows up on transport for us
        
        //set in spawned items that report internal results (DIA_COMM command results spontaneous items)
        public Boolean IsProtocolInternal;

        //see TrnWaitForNotify
        protected ManualResetEvent _mrevIsReady = new ManualResetEvent(false);
        public DateTime dtTrnStart;

        public int TextTrnItemsTotal;
        public int TextTrnItemsThis;
        public Boolean WentToExecByProtocol;
        
        public int OptDelayMs;
        public int TimeoutMs;

        public int TrnDurationMs;  // millisecs to travel across network from end to end
        public int AckDurationMs;  // millisecs to transmit an acknowledge back to here
        //these are the ones that we use both in the REST server and in the Sequencer over SERIAL LOCAL (Direct Interface Adapter)
        //any way of putting numbers might be OK, anyway on those interfaces
        public int Retries;        // Most retries is limited by RETRIES-1.
        public int Repeats;        // Most repeats is limited by REPEATS-1.
        public int TriesLeft;      // TriesLeft is the number of the which try count.
        
        public Boolean DoneOK = false;
        public String OptErrorText = "";
      
        public Boolean NetwrkConnInternal;
        //WE PUT IN THE RELEVANT DATA HERE

        public String AddrFromAsString = "";
        public String AddrToAsString = "";


         //use these instead of the previous case by case
         //(this is to allow MQTT semantics, so if a data item is added, I can return what it was sent with (topic attachments, etc)
         public TransactionDataList TrnData
         {
            get { return _dataContent; }
         }
         
         public String GetTrnItemOperTypeAsText()
         {
            
            switch(this.OperType)
            {
            	case trnOperType.NOT_SET: return "NOT_SET";
			    case trnOperType.GET: return "GET";
			    case trnOperType.SET: return "SET";
			    case trnOperType.VALUE: return "VALUE";
			    case trnOperType.PING: return "PING";
			    case trnOperType.STATUS: return "STATUS";
			    case trnOperType.ERROR: return "ERROR";
			    case trnOperType.DELAYONLY: return "DELAYONLY";
			    case trnOperType.GETALL: return "GETALL";
			    case trnOperType.TRANSP: return "TRANSP";
			    default: return "UNKNOWN";
            }//switch
            
                  
         }//method


		//***********Instance variables***************
        protected TransactionDataList _dataContent = new TransactionDataList();
        
        /***
        This is not used in all protocols.The real spontaneous or response transaction has this one, pointing
        back to the requests that went out originally.  We can carry fields of information
        in the request that can come back in the transaction to ease the view/socket thread's
        bookkeeping. */
        private object refobject; //=null

        TransactionItem _otherTrnItem;
        public TransactionItem OtherTrnItem
        {
           get { return _otherTrnItem; }
           set { _otherTrnItem = value; }
        }
        

        public Boolean SetDone
        {
           set { _mrevIsReady.Set(); }
        }

        protected sendData _sendData;
        protected List<Byte> _inDataListBuffer;


        public delegate void sendData (object o, List<Byte> data);



        public void CopySpawnedFields(TransactionItem pti)
        {
			this.refBda = pti.refBda;
			this.dtTrnStart = System.DateTime.Now;

			this.SetOriginalTextTransaction(pti.GetOriginalTextTransaction());

      		this.SetWorkQueueId(pti.GetWorkQueueId());
			
   		this.SetRefObject(pti.GetRefObject());

                this.TimeoutMs = pti.TimeoutMs;

        }

		public void IncOrigTextExpectedItemCount(int addCount)
		{
		    TextTransactionItem oti = this.GetOriginalTextTransaction();
		    
		    if (oti != null)
		    {//REV 2017 now there is a function in the oti class for this
		        oti.IncTotalToReceiveCount(addCount);
		    }
		}


		//we must copy the superclass I think!
		public void CopyFrom(ref TransactionItem prevTrnItem)
		{
                    CopyFrom(ref prevTrnItem, true);
                }
                
                public void CopyFromNoData(ref TransactionItem prevTrnItem)
                {
                    CopyFrom(ref prevTrnItem, false);
                }
                
                //if copyDataToo is true, then copy data pointers, else just make a shallow copy that can be copied later
                public void CopyFrom(ref TransactionItem prevTrnItem, bool copyDataToo)
		{
				this.refBda = prevTrnItem.refBda;
				this.dtTrnStart = prevTrnItem.dtTrnStart;
				
				this.TextTrnItemsTotal = prevTrnItem.TextTrnItemsTotal;
				this.TextTrnItemsThis = prevTrnItem.TextTrnItemsThis;
				this.WentToExecByProtocol = prevTrnItem.WentToExecByProtocol;
		
				this.OptDelayMs = prevTrnItem.OptDelayMs;
				this.TimeoutMs = prevTrnItem.TimeoutMs;
				this.TrnDurationMs = prevTrnItem.TrnDurationMs;
				this.AckDurationMs = prevTrnItem.AckDurationMs;
				this.Retries = prevTrnItem.Retries;
				this.TriesLeft = prevTrnItem.TriesLeft;
		
				this.DoneOK = prevTrnItem.DoneOK;
				this.OptErrorText = prevTrnItem.OptErrorText;
		
				this.NetwrkConnInternal = prevTrnItem.NetwrkConnInternal;

				this.AddrFromAsString = prevTrnItem.AddrFromAsString;
				this.AddrToAsString = prevTrnItem.AddrToAsString;
				this._iWorkQueueId = prevTrnItem._iWorkQueueId;

				this._iRelatedTextTransactionItem = prevTrnItem._iRelatedTextTransactionItem;
				
				this._sendData = prevTrnItem._sendData;
				
				if (this.dtTrnStart.Year < 2)
				{
					this.dtTrnStart = System.DateTime.Now;
				}

                if (copyDataToo)
                {
				  foreach(BinaryDataAtom bda in prevTrnItem.TrnData.List)
				  {
					this.TrnData.Add(bda);
				  }
                }
		}
		
		public void CopyBDADataFrom(ref TransactionDataList prevDataList)
		{
				foreach(BinaryDataAtom bda in prevDataList.List)
				  {
					this.TrnData.Add(bda);
				  }
		}



        public BinaryDataAtom GetSingleBDA()
        {
            BinaryDataAtom bda = null;
            
            if ((this.TrnData != null) && (this.TrnData.Count == 1))
            {
                bda = this.TrnData.GetAt(0);
            
            }//at least count==1
            
            return bda;
        }

        /** If there is a BDA in this item, AND it's an LW command extracted
         * poll, return the array data point index it got from there */
        public int GetSingleArrayOpIndex()
        {
           int ai = -1;
            
           BinaryDataAtom bda = null;
			bda = this.GetSingleBDA();
            
            if (bda != null)
            {
               ai = bda.ArrIdx;
            }//not null
            
            return ai;
        }


   //ALSO : USED BY RESPONSE TRANSACTION ITEMS: it's a reference to the original text tranasction,
   //which also points to the overall transaction, and to the original text value
   //so when we send this upstream later,
   //encoding can happen in both UDP and IP protocols without ambiguity

        public void SetOriginalTextTransaction(TextTransactionItem tti)
        {
            _iRelatedTextTransactionItem = tti;
        }
        public TextTransactionItem GetOriginalTextTransaction()
        {
            return _iRelatedTextTransactionItem;
        }

        
        //We use incoming data buffers to pass protocol-specific stuff back up to the 
        //transport.  For example, if we are ethernet, we need UDP to send this byte array
        //to the UDP API, since TCP/IP is a stream oriented byte array API, we need the transport to
        //explicitly ask for it
	    public void SetIndataListBuffer(List<Byte> buffer)
        {
            _inDataListBuffer = buffer;
        }
        public List<Byte> GetIndataListBuffer()
        {
            return _inDataListBuffer;
        }

        public void SetRefObject(Object o)
        {
           this.refobject = o;
        }
        
        public object GetRefObject()
        {
           return this.refobject;
        }


//TRANSACTION ITEMS carry their this TYPE with them so that the working code doesn't have to construct a new 
//item for each response, spontaneous data item, etc.  

       protected void SetTransactionItemType(trnType tt)
       {
         this._trnType = tt;
       }

       protected void SetTrnItemType(trnType tt)
       {
         SetTransactionItemType(tt);
       }

       public trnType GetTransactionItemType()
       {
       	  return this._trnType;
       }

       public trnType GetTrnItemType()
       {
       	  return GetTransactionItemType();
       }

       public String GetTransactionItemTypeAsText()
       {
       	  return this._trnType.ToString("g");
       }
       
       //multiple Queues feature :
       //set the ID of the queue we are using for this one
       public void SetWorkQueueId(int iId)
       {
          this._iWorkQueueId = iId;
       }
       
       public int GetWorkQueueId()
       {
          return _iWorkQueueId;
       }


//MOVED FROM REQUEST: This is used by the base protocol to send the response data either locally or remotely when it comes in
//signature says : the request, and the remote request context which was copied from the request.  the write function used by the original request is utilized to send the data
//by calling it and passing the unpacked command.  this is limited to mostly RESPONSES.  However, RESPONSE is a byte array, which may be a spontaneous packet;

        public void CallSendFunction(object obj, List<Byte> data)
        {
          if (_sendData != null)
          {
             _sendData.Invoke(obj, data);   				
          }
        }


        public void SetSendFunction (sendData sender)
        {
       	   this._sendData = sender;
        }

        public sendData GetSendFunction()
        {
       	  return this._sendData;
        }


                
        //*** Wait/set for L3 transactions to finish
        public void WaitDone()
        {
           Boolean done = _mrevIsReady.WaitOne(60000, false);

           if (done == false)
           {
              Trace.Warn("ITrnItems.WaitDone: WARNING !!!!!! No signal received");
           }
           else
           {
              Trace.Debug("ITrnItems.WaitDone: Signal received");
           }
        }
        
        public virtual String toString()
        {
           return string.Empty;
        }
        
        
    }//TransactionItem
    
   /** Abstract super request class for requests that require responses*/
    public abstract class Request : TransactionItem
    {
       public abstract Response GetResponse();
        
        public Request ()
        {
            SetTransactionItemType(trnType.REQUEST);
        }
    }
    
    /** Work in progress: This class represents a generic request transaction item.  It does not actually do anything at the adapter level. Probably will not be used.*/
    public class GenericRequest : Request
    {
        Response _response;

        public GenericRequest()
        {
            SetTransactionItemType(trnType.REQUEST);
        }

        public override Response GetResponse()
        {
            return _response;
        }
    }
    
    public class Response : TransactionItem
    {
        //these next clauses are remnants of having multiple adapters with TCP/IP spontaneous responses
        //where you needed to select between IP/HTTP vs stream.  Whatever those were, they are gone.
        //I could not reference the multiple client features
        //so here simple version only
   public Response(Request req)
   {
   
         base.SetTransactionItemType(trnType.RESPONSE);
      	  LinkRequest(req);

   }
        //make us depend on a request: copy anything we need
        private void LinkRequest(Request req)
        {
        	SetOriginalTextTransaction(req.GetOriginalTextTransaction());
           OtherTrnItem = req;
           req.OtherTrnItem = this;

           this.TextTrnItemsTotal = req.TextTrnItemsTotal;
           this.TextTrnItemsThis = req.TextTrnItemsThis;
           
           this.dtTrnStart = req.dtTrnStart;
           this.AckDurationMs = req.AckDurationMs;
           
           this.TriesLeft = req.TriesLeft;
           
           this.AddrFromAsString = req.AddrFromAsString;
           this.AddrToAsString = req.AddrToAsString;
           
           this.OptDelayMs = req.OptDelayMs;
					 
        }
        
        private Boolean _valid;
        public Boolean Valid
        { get { return _valid; } set { _valid = value; }}
          
        /** So Java can call toString with a parameter; Java calls us on
          a super-reference to Response I think so it makes a string
          virtual function call and falls through to the outer-most 
          implementation which is not us here, although they should never 
          call toString() on a response */
        public virtual String toString(int i) {return null; }
    }//Response

    
    /** Spontaneous class for protocol implementations */
     public class Spontaneous : TransactionItem
    {
        public Boolean _valid;

        //spontaneous have no this originating request; null out the request fields in us 
       public Spontaneous()
       {
            SetTransactionItemType(trnType.SPONTANEOUS);
       }       
       
       public virtual String toString(int i) { return null; }
       
    }//spontaenous

}//namespace
