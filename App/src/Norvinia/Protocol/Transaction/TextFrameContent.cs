using System;
using System.Collections.Generic;

namespace Norvinia.Protocol.Transaction
{
    /// <summary>
    /// Request line, data atoms and per-transaction counters of one text frame. Several members are
    /// two names for one field (verb/operation, prot/protocol, media/network, from/fromdevice,
    /// to/todevice). Writing either name changes the same value, but only the verb and prot setters
    /// apply the defaults below.
    /// </summary>
    public class TextFrameContent
    {
        // Default values
        public const string cDefaultProtocol = "norvinia_nmsg1p2:";
        public const string cDefaultVerb = "GET";

        public string trnid = "";
        public string verbattr = "";

        public string operation = cDefaultVerb;
        public string protocol = cDefaultProtocol;
        public string network = "";
        public string fromdevice = "";
        public string todevice = "";

        public string verb {
            get {
                return this.operation;
            }
            // A null verb falls back to "GET", while an empty string is stored as it is. The first
            // non-null value also becomes origverb, and later writes leave it alone, so origverb
            // keeps the verb the frame started with.
            set {
                if (value == null)
                    this.operation = cDefaultVerb;
                else {
                    this.operation = value;
                    if (this.orig_verb == null)
                        this.orig_verb = value;
                }
            }
        }
        
        /// <summary>
        /// Null until the verb or origverb setter stores a value, or the copy constructor takes one
        /// over. The operation initializer does not set it, so CopySomeContent can read null here.
        /// </summary>
        private string orig_verb;
        public string origverb {
            get {
                return this.orig_verb;
            }
            set {
                if (string.IsNullOrEmpty(value))
                    this.orig_verb = cDefaultVerb;
                else 
                    this.orig_verb = value;
            }
        }
        
        public System.DateTime c_ts = DateTime.Now;  // creation time stamp
        public System.DateTime exec_start_ts = DateTime.MinValue;  // execution time stamp
        
        private string _appmsgtype = "";
        public string appmsgtype {
            get {
                return this._appmsgtype;
            }
            set {
                this._appmsgtype = value;
            }
        }

        public string prot {
            get {
                return this.protocol;
            }
            // Null or empty resets to the default protocol. Any other value without a ':' gets one
            // appended, e.g. "raw" becomes "raw:", while "raw:x" is kept unchanged.
            set {
                if (string.IsNullOrEmpty(value))
                    this.protocol = TextFrameContent.cDefaultProtocol;
                else {
                    this.protocol = value;
                    if (this.protocol.Length > 0 && this.protocol.IndexOf(":") < 0)
                        this.protocol = this.protocol+":";
                }
            }
        }
        public string protopts = "";
        public string media {
            get {
                return this.network;
            }
            set {
                this.network = value;
            }
        }

        public string from {
            get {
                return this.fromdevice;
            }
            set {
                this.fromdevice = value;
            }
        }
        public string to {
            get {
                return this.todevice;
            }
            set {
                this.todevice = value;
            }
        }
        
        private string _addr = "";
        public string addr {
            get {
                return this._addr;
            }
            set {
                this._addr = value;
            }
        }

        private int _retriesCount;
        public int retries {
            get {
                return _retriesCount;
            }
            set {
                _retriesCount = value;
            }
        }

        private int _errorCount;
        public int errorcount {
            get {
                return this._errorCount;
            }
            set {
                this._errorCount = value;
            }
        }
        
        private int _errorsOccuredCount;  // errors occured counter; attended, handled or not
        public int errorsoccured {
            get {
                return this._errorsOccuredCount;
            }
            set {
                this._errorsOccuredCount = value;
            }
        }
        public int IncErrorsOccured() {
            // increments and returns new value
            this._errorsOccuredCount++;
            return this._errorsOccuredCount;
        }


        private int _timeoutMs;
        private int _transpFrameEndTmoMs;
        public int timeoutms {
            get {
                return this._timeoutMs;
            }
            set {
                this._timeoutMs = value;
            }
        }

        private int _timing;
        public int timing {
            get {
                return this._timing;
            }
            set {
                this._timing = value;
            }
        }

        public int TranspFrameEndTmoMs {
            get {
                return this._transpFrameEndTmoMs;
            }
            set {
                this._transpFrameEndTmoMs = value;
            }
        }
        
        /// <summary>
        /// -1 marks the value as not yet set. _BaseInit restores it, and the copy constructor
        /// carries the previous value over.
        /// </summary>
        public int contmoms = -1;
        public int TrnDurationMs;
        public int TrnCoreDurationMs;
        
        // opt1 applies after any errors ocured.
        // It indicated the action to take on errors.
        // opt1 can be [-ignore|-mirrorerrors|-mirrorstatus]
        //             ignore - doesnt mirror response status when sent to peer. Used when 
        //                      processing "status" for IDEL & OR PEER. Lets the processor receive
        //                      status of the device. (eg. IDLE/LINKEROFF didnt indicated that layer is unavailable 
        public string opt1 = "";

        // Meta-data. Data about data
        public string meta1 = string.Empty;
        
        public int datacount;

        public List<TextDataAtom> Data = new List<TextDataAtom>();
        
        public string status = "ok";

        public string errorStatus = "";

        public Norvinia.Conversions.DataEncoding  Encoding;

        /// <summary>
        /// Resets only counters and statuses; the request line strings keep their field
        /// initializers. Called only from the parameterless constructor.
        /// </summary>
        private void _BaseInit() {
            // Initialize vars, conuters and some of primitive internal instance members 
            this.datacount = 0;
            // w fazie odpytan w polu status przychodza odpowiedzi (np requestname=...) TO SIE NIE SPRAWDZA
            this.status = "ok";
            this.errorStatus = "";
            this._appmsgtype = "";
            
            this._errorCount = 0;
            this._errorsOccuredCount = 0;
            this._retriesCount = 0;   // count of retires after the execution error, or after the response error

            this._timeoutMs = 0;      // packet acquisition (transactionFrame) timeout ms
            this._transpFrameEndTmoMs = 0; // packet acquisition (transactionFrame) timeout ms in a transparent mode
            this._timing = 0;

            this.contmoms = -1; // prepare to be handled by external logic, which assumes the queue first!
        }

        public TextFrameContent() {
            _BaseInit();
        }

        /// <summary>
        /// Builds a response frame from the previous one without calling _BaseInit. Request
        /// attributes and all counters are carried over. Data starts as a new empty list, datacount
        /// is 0 and errorStatus is cleared. addr, Encoding and the duration fields are not copied.
        /// </summary>
        public TextFrameContent(TextFrameContent prevItem) {

            // Copies request line attributes
            this.trnid = prevItem.trnid;
            this.verbattr = prevItem.verbattr;
            this.c_ts = prevItem.c_ts;
            this.exec_start_ts = prevItem.exec_start_ts;
            this._appmsgtype = prevItem._appmsgtype;
            this.orig_verb = prevItem.orig_verb;
            this.operation = prevItem.operation;
            this.protocol = prevItem.protocol;
            this.protopts = prevItem.protopts;
            this.network = prevItem.network;
            this.contmoms = prevItem.contmoms;

            // Copies first device attributes from and to
            this.fromdevice = prevItem.fromdevice;
            this.todevice = prevItem.todevice;

            // Copies some statuses and start with clear status for this response
            this.datacount = 0;
            // w fazie odpytan w polu status przychodza odpowiedzi (np requestname=...)TO SIE NIE SPRAWDZA
            this.status = prevItem.status;
            // A previous null or empty status becomes "ok", so a copied frame never carries an
            // empty status.
            if (string.IsNullOrEmpty(this.status))
                this.status = "ok";
            this.errorStatus = "";
            this.opt1 = prevItem.opt1;
            this.meta1 = prevItem.meta1;

            // Copies additional information, worth to put from the previous request, then handled on the next request
            this._errorCount = prevItem._errorCount;  // due to the fact, that we are after response - not request - this field will never be incremented for this copy.       
            this._errorsOccuredCount = prevItem._errorsOccuredCount;
            this._retriesCount = prevItem._retriesCount; // due for as above.

            this._timeoutMs = prevItem._timeoutMs;
            this._transpFrameEndTmoMs = prevItem._transpFrameEndTmoMs;
            this._timing = prevItem._timing;

        }


        
    }



    
}
