/*
 * Carries one text protocol command through the queues. It parses a slash-separated line
 * "verb/protocol/network/from/to/data" into a TextFrameContent and a list of TextDataAtom entries,
 * and ToStringPlainText renders it back. The verb text and the trnType enum are kept in step by
 * SetTextTransactionItemType and SetContent. The item also holds the work queue id set by the
 * processing queue, a completion callback with reference objects, a link to a response item and
 * sub-item counters. A ManualResetEvent lets one thread block in WaitDone until another calls
 * SetDone. The copy constructor shares the previous item's Content object instead of duplicating
 * it.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

using Norvinia.Queue;
using Norvinia.Conversions;
using Norvinia.Diagnostics;


namespace Norvinia.Protocol.Transaction
{
	// alias from / to     srcdevice/dstdevice, source/destination, first_part/second_part, from_device/to_device
	// alias req / rep     TRANSPORT_REQUEST/TRANSPORT_REPLY
	// alias frame / data      TransactionFrame / TransactionData 

	/// <summary>
	/// This is simple payload command for sending to 
	/// processing thread via specific entry queue handling 
	/// NetworkConnection/hardware command in queue. 
	/// </summary>
	public class TextTransactionItem {
		/// <summary>
		/// CallCompletionHandler passes the item that owns the handler, the item given to it, and
		/// refobject, in that order.
		/// </summary>
		public delegate void TextTrnCompletionHandler(Object obj, TextTransactionItem tti, Object obj2);

        protected TextTrnCompletionHandler _completionHandler = null;

		/// <summary>Command ID or handshake ID</summary>
		protected int _iWorkQueueId;
        /// <summary>
        /// Kept apart from _iWorkQueueId; only its own getter and setter touch it here.
        /// </summary>
        protected int _iNetworkConnectionWorkQueueId;
		/// <summary>
		/// Starts unsignalled and is never reset here, so after one SetDone every later WaitDone
		/// returns at once.
		/// </summary>
		protected ManualResetEvent _mrevIsReady = new ManualResetEvent(false);

        // Used on replies, when several separate commands are handled with
        // a unique TextTransactionItem at the destination
        public int SubTrnItemsOrigTotal, SubTrnItemsTotal, SubTrnItemsReceived; // values +=
        /// <summary>
        /// Set to false by the constructors and FromString; nothing in this class sets it to true.
        /// </summary>
        public bool Aborted;

        // Used for sending data, in case main TTI has the data to transmit,
        // when the subordinate, initial one is the CONNECT, or GET "sockethandle"
        public delegate void sendData(List<byte> data);
        /// <summary>
        /// Carried over to derived items by the copy constructor.
        /// </summary>
        protected sendData _sendData = null;

        // TextTransactionItem content 
		public TextFrameContent Content = new TextFrameContent();

        // full message
        public string transpframe = "";
        
        /// <summary>
        /// Goes through Content.verb, whose setter turns null into "GET" and records the first
        /// non-null value as origverb.
        /// </summary>
        public string operation {
            get { return Content.verb;  }
            set { Content.verb = value; }
        }
        public string appmsgtype
        {
            get { return Content.appmsgtype; }
            set { Content.appmsgtype = value; }
        }

        /// <summary>
        /// Content.prot turns an empty value into the default protocol and appends ":" when it is
        /// missing, e.g. "abc" becomes "abc:".
        /// </summary>
        public string protocol {
            get { return Content.prot; }
            set { Content.prot = value; }
        }

        public string network {
            get { return Content.network; }
            set { Content.network = value;  }
        }

        public string fromdevice
        {
            get { return Content.fromdevice; }
            set { Content.fromdevice = value; }
        }

        public string todevice
        {
            get { return Content.todevice; }
            set { Content.todevice = value; }
        }
        /// <summary>
        /// Assigning replaces Content's list object rather than copying into it.
        /// </summary>
        public List<TextDataAtom> Data
        {
            get { return Content.Data; }
            set { Content.Data = value; }
        }

        public int contmoms
        {
            get { return Content.contmoms; }
            set { Content.contmoms = value; }
        }

        /// <summary>
        /// NOT_SET is the first member and so the default value of _trnType.
        /// </summary>
        public enum trnType {
			NOT_SET, 
			GET,   SET, 
            VALUE,  // autonomous sending
			STATUS, PING, WINK, RESTART, IDENTITY, SPONT, TEST, 
			OPEN, CLOSE, TRANSP, INTERNAL 
        };
        protected trnType _trnType;
        
        /// <summary>
        /// Trims and upper-cases before matching, so " transparent " gives TRANSP and "identify"
        /// gives IDENTITY; any unmatched text gives NOT_SET, and a null argument throws.
        /// </summary>
        public trnType GetTextTransactionItemTypeFromText(string operation)
        {
            switch ( operation.Trim().ToUpper())
            {
                case "NOT_SET":
                    return trnType.NOT_SET;
                case "GET":
                    return trnType.GET;
                case "SET":
                    return trnType.SET;
                case "VALUE":
                    return trnType.VALUE;
                case "STATUS":
                    return trnType.STATUS;
                case "PING":
                    return trnType.PING;
                case "WINK":
                    return trnType.WINK;
                case "RESTART":
                    return trnType.RESTART;
                case "IDENTIFY":
                    return trnType.IDENTITY;
                case "IDENTITY":
                    return trnType.IDENTITY;
                case "SPONT":
                    return trnType.SPONT;
                case "TEST":
                    return trnType.TEST;
                case "OPEN":
                    return trnType.OPEN;
                case "CLOSE":
                    return trnType.CLOSE;
                case "TRANSPARENT":
                    return trnType.TRANSP;
                case "TRANSP":
                    return trnType.TRANSP;
                case "INTERNAL":
                    return trnType.INTERNAL;

            }
            return trnType.NOT_SET;
        }

        /// <summary>
        /// Not the inverse of the parser for the alias spellings: TRANSPARENT comes back as
        /// "TRANSP" and IDENTIFY as "IDENTITY". "ERROR:UNKNOWN!" appears only for values outside
        /// the enum.
        /// </summary>
        public string GetTextTransactionItemTypeAsText() {		
			switch ( this._trnType) {
				case trnType.NOT_SET:
					 return ("NOT_SET");
				case trnType.GET:
					return ("GET");
				case trnType.SET:
					return ("SET");
                case trnType.VALUE:
                    return ("VALUE");
				case trnType.STATUS:
					return ("STATUS");
				case trnType.PING:
					return ("PING");
				case trnType.WINK:
					return ("WINK");
				case trnType.RESTART:
					return ("RESTART");
				case trnType.IDENTITY:
					return ("IDENTITY");
				case trnType.SPONT:
					return ("SPONT");
				case trnType.TEST:
					return ("TEST");
				case trnType.OPEN:
					return ("OPEN");
				case trnType.CLOSE:
					return ("CLOSE");
				case trnType.TRANSP:
					return ("TRANSP");
				case trnType.INTERNAL:
					return ("INTERNAL");
			}
			return ("ERROR:UNKNOWN!");
		}

        // Separators
        public const string DataAtomKeyValueSeparator = "=";
        /// <summary>
        /// Both separators are split as char arrays in FromString and written between atoms and
        /// keys in ToStringPlainText.
        /// </summary>
        public const string DataAtomSeparator = ";";


        /// <summary>
        /// Leaves _trnType at NOT_SET and Content at a fresh default TextFrameContent whose verb is
        /// "GET".
        /// </summary>
        public TextTransactionItem()
        {
            Aborted = false;
        } // End: public TransactionItem ()

        public TextTransactionItem( string command) {
            FromString( command); // always sets _trnType
        }

        /// <summary>
        /// Builds a derived item sharing the previous one's handler, reference objects and Content;
        /// sub-item counters restart at zero.
        /// </summary>
        public TextTransactionItem (TextTransactionItem prevItem) 
		{
            SubTrnItemsTotal = 0;
            SubTrnItemsReceived = 0;
            Aborted = false;

            this._trnType = prevItem._trnType;
            this._iWorkQueueId = prevItem._iWorkQueueId;

            this.transpframe = prevItem.transpframe;
            this._sendData = prevItem._sendData;
            this._completionHandler = prevItem._completionHandler;

            this.refobject = prevItem.refobject;
            this.refobject2 = prevItem.refobject2;
            this.refobject3 = prevItem.refobject3;
            this._refTrnItem = prevItem._refTrnItem;

            // Shares prevItem's Content object, so later changes through either item show in both.
            // SetContent also re-derives _trnType from the verb, replacing the value copied just
            // above.
            this.SetContent (prevItem.Content);
        } // End: public TransactionItem (TransactionItem prevItem) 

        /// <summary>
        /// Fills tti2's header as a reply to tti: from and to are swapped and the verb is taken
        /// from origverb. If origverb was never set, the null is turned into "GET" by the verb
        /// setter.
        /// </summary>
        public static void CopySomeContent(TextTransactionItem tti, TextTransactionItem tti2)
        {
            tti2.Content.trnid = tti.Content.trnid;
            tti2.Content.verb = tti.Content.origverb;
            tti2.Content.verbattr = tti.Content.verbattr;
            tti2.Content.media = tti.Content.media;
            tti2.Content.from = tti.Content.to;
            tti2.Content.to = tti.Content.from;
            tti2.Content.meta1 = tti.Content.meta1;
        }

		/// <summary>
		/// FromString runs first, so the handler and reference object are added to an already
		/// parsed item.
		/// </summary>
		public TextTransactionItem ( string command, TextTrnCompletionHandler ch, Object refObjectIn) {
			FromString (command);
            SetCompletionHandlerAndObjectRef(ch, refObjectIn);
		} // End: public TextTransactionItem ( ...)


        

        /// <summary>
        /// Adds to SubTrnItemsTotal; a negative count lowers it.
        /// </summary>
        public void IncTotalToReceiveCount(int addCount)
        {
            SubTrnItemsTotal += addCount;

        }

        public void SetCompletionHandler(TextTrnCompletionHandler ch)
        {
            _completionHandler = ch;
        }

        public TextTrnCompletionHandler GetCompletionHandler()
        {
            return _completionHandler;
        }

        /// <summary>
        /// Writes the same refobject field as SetRefObject; that object becomes the third argument
        /// of the completion handler.
        /// </summary>
        public void SetCompletionHandlerAndObjectRef(TextTrnCompletionHandler ch, Object o)
        {
            _completionHandler = ch;
            refobject = o;
        }


        private object refobject;
        public void SetRefObject(Object o) {
            refobject = o;
        }
        public Object GetRefObject() {
            return refobject;
        }

        private object refobject2;
        public void SetRefObject2(Object o)
        {
            refobject2 = o;
        }
        public Object GetRefObject2()
        {
            return refobject2;
        }

        private object refobject3;
        public void SetRefObject3(Object o)
        {
            refobject3 = o;
        }
        public Object GetRefObject3()
        {
            return refobject3;
        }

        private Object _refTrnItem = null;
        public void SetRefTrnItem(Object o)
        {
            _refTrnItem = o;
        }
        public Object GetRefTrnItem()
        {
            return _refTrnItem;
        }

        /// <summary>
        /// The processing queue calls this while posting, under its lock.
        /// </summary>
        public void SetWorkQueueId( int iId) { _iWorkQueueId = iId;    }


        public int GetWorkQueueId() { return _iWorkQueueId; }

        public int GetNetworkConnectionWorkQueueId()
        {
            return _iNetworkConnectionWorkQueueId;
        }

        public void SetNetworkConnectionWorkQueueId(int iId){
            _iNetworkConnectionWorkQueueId = iId;
        } 


        TextTransactionItem _upstreamResponse = null;
        public void SetResponse(TextTransactionItem ttiRes)
        {
            _upstreamResponse = ttiRes;
        }
        public TextTransactionItem GetResponse()
        {
            return _upstreamResponse;
        }

        /// <summary>
        /// Also overwrites the verb with the enum's text, e.g. NOT_SET turns the verb into
        /// "NOT_SET".
        /// </summary>
        public void SetTextTransactionItemType(trnType tt) {
    		this._trnType = tt;
            Content.verb = GetTextTransactionItemTypeAsText();// This to update verb with correct data
		} // End: public void SetTransactionItemType ( trnType tt) 
		

        public trnType GetTextTransactionItemType() {
			return _trnType;
		} // End: public trnType GetTransactionItemType () 

		/// <summary>
		/// Assigns the object itself, not a copy, then rewrites its verb through the enum. A verb
		/// "TRANSPARENT" becomes "TRANSP" and an unknown verb "FOO" becomes "NOT_SET" in the shared
		/// Content.
		/// </summary>
		public void SetContent( TextFrameContent content) {
			Content = content;
			
			SetTextTransactionItemType (GetTextTransactionItemTypeFromText(Content.verb));
			operation = content.verb;
		} // End: public void SetContent ( TransactionFrame content) 
		

        /// <summary>
        /// STATUS and INTERNAL items count as local commands; every other type returns false.
        /// </summary>
        public bool IsLocalProcessCommand()
        {
            if (_trnType == trnType.STATUS || _trnType == trnType.INTERNAL) return true;
            return false;
        }


        /// <summary>
        /// Returns false when no handler is set. Otherwise it calls the handler synchronously on
        /// the calling thread; refobject2 and refobject3 are not passed.
        /// </summary>
        public bool CallCompletionHandler ( TextTransactionItem tti) {
			if ( _completionHandler == null) {
				return false;
			}
			
			_completionHandler ( this, tti, refobject);
			return true;
		} // End: public void CallTransactionChannelCompletionHandler () 
		

		
		
		
		public override string ToString ()
		{
			return ToStringPlainText();
		} // End: public override string ToString ()

		public string ToStringPlainText ()
		{
			return ToStringPlainText (false);
		} // End: public string ToStringPlainText ()

		/// <summary>
		/// Writes "op/prot/net/from/to/" unless onlydata is true, then the atoms joined by ";".
		/// Verb GET, protocol "norvinia_nmsg1p2:", network raw, from ASRM, to PC, with one atom ID
		/// requestname and value "?", gives "GET/norvinia_nmsg1p2:/raw/ASRM/PC/requestname=?".
		/// </summary>
		public string ToStringPlainText (bool onlydata)
		{
			string s = "";
			if (!onlydata)
				s = operation+"/"+ protocol +"/"+ network +"/"+ fromdevice+"/"+ todevice +"/"; 

			bool data_separate_c = false;
			if (this.Data.Count > 0)
			{
				string arridxstr = "";
				foreach (TextDataAtom tda in this.Data)
				{
						arridxstr = "";
						if (data_separate_c)
							s += DataAtomSeparator;

						// ArrIdx below zero means no index, so no brackets are written.
						if (tda.ArrIdx >= 0)
							arridxstr = "["+tda.ArrIdx.ToString()+"]";

						// An atom without an ID prints only its value. An atom with an ID but an
						// empty value prints "id=", so parsing "x" and rendering gives "x=".
						if (string.IsNullOrEmpty( tda.ID))
							s += tda.Value;
						else
							s += tda.ID+arridxstr+DataAtomKeyValueSeparator+tda.Value;
						data_separate_c = true;

				}
			}
            // For TRANSP items the frame is appended after any atoms without a separator, with "/"
            // replaced by "-".
            if (this._trnType == trnType.TRANSP)
                s += transpframe.Replace("/","-"); // For single serial port ()
			return (s);
		} // End: public string ToStringPlainText ()

		public void ToConsole ()
		{
			Console.WriteLine (ToString());
		} // End: public void ToConsole ()


		/// <summary>
		/// Fields 0 to 4 fill the header and everything after the fifth "/" is data. Any further
		/// fields are ignored by the switch, and transpframe is cleared but not filled by parsing.
		/// </summary>
		public void FromString (string command)
		{
			// based on sample "GET/norvinia_nmsg1p2:/raw/ASRM/PC/requestname=?"

            int iField = 0;
            string[] arrCommandFields = command.Trim().Split('/');
            string data="";
            fromdevice = "";
            todevice = "";
            Aborted = false;
            if (this.Content == null)
                this.Content = new TextFrameContent();//Create Content if now exists

            this.Data.Clear();

            // More than five fields means at least five slashes. The loop stops with idx on the
            // fifth one, so "GET/p:/net/A/B/k=a/b" gives data "k=a/b" with its inner slash kept.
            if  (arrCommandFields.Length>5){ // account for "/" around data...
                // last field should be reserved for data (skip all separators till data)
                int idx = command.IndexOf('/');
                int count = 1;
                while ( count<5)
                {
                    idx++;
                    idx = command.IndexOf('/', idx);
                    if (idx >0)
                        count++;
                }
                data = command.Substring(idx+1);
            }

            transpframe = "";

            foreach ( string field in arrCommandFields)
            {
                switch (iField) {
					case 0:
                        // The type comes from the parser while operation keeps the text as
                        // written, e.g. "transparent" stays lowercase but the type is TRANSP.
                        _trnType = GetTextTransactionItemTypeFromText(field);
						operation = field;
						break;
					case 1: 
                        // The protocol setter appends ":" if the field lacks one.
                        protocol = field;
						break;
					case 2: 
                        network = field;
						break;
					case 3: 
                        fromdevice = field;
						break;
					case 4: 
                        todevice = field;
						break;
					// Parses the data string cut out above rather than field, so it runs once and
					// covers every later segment.
					case 5:

                        // Data fields
                            if (( !String.IsNullOrEmpty( data)) &&  ( data.Trim().Length > 0 ))
                             {
                                 // Empty segments such as those in "a;;b" still produce atoms with
                                 // empty ID and value.
                                 string[] arrDataFields = data.Split(DataAtomSeparator.ToCharArray());
                                 this.Data.Clear();
                                 string srcElem = ""; // src ielem with trimmed index part
                                 int iIdStart = -1, iIdEnd = -1, iIdIndex = -1, iIdStringLenght = -1;
     
                                 foreach ( string str in arrDataFields)
                                 {
                                    TextDataAtom tda = new TextDataAtom();

                                    iIdIndex = -1;
                                    srcElem = str;

                                    // try detecting either index prior "=" and after "="
                                    iIdStart = srcElem.IndexOf('[');
                                    iIdEnd = srcElem.IndexOf(']');
                                    iIdStringLenght = iIdEnd - iIdStart - 1;
                                    // A "[" at position 0 is ignored, and "]" must come after "[",
                                    // e.g. "val[3]" gives index 3 and text "val".
                                    if ((iIdStart > 0) && (iIdStringLenght > 0))
                                    {
                                        if (!TypeConverter.TryParseInt(srcElem.Substring(iIdStart + 1, iIdStringLenght).Trim(), out iIdIndex))
                                            iIdIndex = -1;
                                        if (iIdIndex >= 0)
                                            srcElem = srcElem.Replace("[" + iIdIndex.ToString()+"]", ""); // remove detected number
                                    }

                                    // Treated as key=value only when "=" is not the first
                                    // character; "=5" goes to the value-only branch with ID "=5".
                                    // Only the part between the first and second "=" becomes the
                                    // value, so "a=b=c" gives "b".
                                    if (str.IndexOf( DataAtomKeyValueSeparator) > 0)
                                    {
                                        // key=value
                                        string[] keyvalue = str.Split(DataAtomKeyValueSeparator.ToCharArray());
                                        srcElem = keyvalue[0];
                                        iIdStart = srcElem.IndexOf('[');
                                        iIdEnd = srcElem.IndexOf(']');
                                        iIdStringLenght = iIdEnd - iIdStart - 1;
                                        if ((iIdStart > 0) && (iIdStringLenght > 0))
                                        {
                                            if (!TypeConverter.TryParseInt(srcElem.Substring(iIdStart + 1, iIdStringLenght).Trim(), out iIdIndex))
                                                iIdIndex = -1;
                                            if (iIdIndex >= 0)
                                                srcElem = srcElem.Replace("[" + iIdIndex.ToString() + "]", ""); // remove detected number
                                        }

                                        // For "arr[2]=7" the key parse gives ID "arr", ArrIdx 2
                                        // and Value "7".
                                        tda.ID = srcElem;
                                        tda.ArrIdx = iIdIndex;
                                        tda.Value = keyvalue[1];
                                    } // End if   ( str.IndexOf ( "="))
                                    else {
	                                    // just value
	                                    tda.ID = srcElem;
	                                    tda.Value = "";
                                        tda.ArrIdx = iIdIndex;
                                    }
		
	                                this.Data.Add ( tda);
	                            } // End foreach ( string str in arr)
                            } // End "Data field"

						break;   
                }   // End switch (iField)
                iField++;
            }		

        }   // End: public void FromString (string command)

        public void SetDone()
        {
            _mrevIsReady.Set();
        }
        public void WaitDone()
        {
            // Waits at most 60 s; on timeout it only logs a warning and returns normally.
            bool statusSignal = _mrevIsReady.WaitOne(60000, false);
            if (!statusSignal)
            {
                Trace.Warn("TextTrnItem.WaitDone: !!!!!!!!!!!!! No signal received for #" + GetWorkQueueId());
            }
            else
            {
                Trace.Debug("TextTrnItem.WaitDone: Signal received for #" + GetWorkQueueId());
            }

        }

		/// <summary>
		/// Returns an empty string; rendering goes through the ToString override above, which
		/// differs only in case.
		/// </summary>
		public virtual String toString () {
			return (String.Empty);
		} // End: public virtual String toString ()

    }   // End of class TextTransactionItem: public TextTransactionItem 
}   // End namespace Norvinia.Protocol.Transaction
