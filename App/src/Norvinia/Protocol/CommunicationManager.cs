using System;
using System.Collections.Generic;
using System.Threading;
using Norvinia.Diagnostics;
using Norvinia.Protocol.Transaction;
using Norvinia.Media;

namespace Norvinia.Protocol
{
    /////////////////////////////////////////////////////////////////////
    /// CommunicationManager
    /// Norvinia.Protocol
    /////////////////////////////////////////////////////////////////////
    public class CommunicationManager
    {
        /////////////////////////////////////////////////////////////////////
        // COMM MANAGER
        /////////////////////////////////////////////////////////////////////

        public int AutoCloseInactTmoMsec = 30000;
        public int ForcedAutoCloseInactTmoMsec = 60000;
        public string DefaultMedia = "";

        public enum cmEventType
        {
            QUEUE_EMPTY = 0,  // queue empty
            OPENED = 1,       // connection was opened and correponds to TextTransactionItem.Type OPEN responses
            CLOSED = 2,       // connection was closed and correponds to TextTransactionItem.Type CLOSE responses
            DOWNSTREAM = 3,       // a POSTED expression that is to be sent. Note that the response is an UPSTREAM
            DOWNSTREAM_EXC = 4,       // DOWNSTREAM but (in)directly connected to exception handling
            UPSTREAM = 5,       // an unsolicitated expression had arrived
        }


        public delegate void CommMngrEvHandler(cmEventType eType, NetworkConnection net, TextTransactionItem tti);

        const string cCommMngrToAddress = "::cm";
          // Callback
        private CommMngrEvHandler _commMngrEvHandler = null;

        private TextTransactionProcessingQueue jobQueue = null;

        // Network connection list per Network (the uniqueConnId)
        Dictionary<string, NetworkConnection> _dNetworkConnection = new Dictionary<string, NetworkConnection>();
        // object lock for locking network dictionary work and lists
        object networkDictionaryLock = new object();

        // automatic inbound network connections
        Norvinia.Media.SocketTcpServer srvr = null;

        // last pending transaction per channel
        private Dictionary<string, TextTransactionItem> _dLastTransactions = new Dictionary<string, TextTransactionItem>();

        private int _iCountNetworkOpens = 0;
        private int _iCountIncomingUpStreamMessages = 0;
        private int _iCountIncomingUpStreamReqMessages = 0;
        private int _iCountJobsExecuted = 0;
        private int _iInternalCommandsExecuted = 0;
        private int _iJobExceptions = 0;

        private int _lastConnectionCount = 0;


        /////////////////////////////////////////////////////////////////////
        public CommunicationManager()
        {
            _Init();
        }

        /////////////////////////////////////////////////////////////////////
        // opt construction
        public CommunicationManager(int autocloseTimeoutMs)
        {
            _Init();
            SetGlobalAutoCloseTimeoutMs(autocloseTimeoutMs);
        }

        /////////////////////////////////////////////////////////////////////
        public void SetGlobalAutoCloseTimeoutMs(int timeoutMs)
        {
            this.AutoCloseInactTmoMsec = timeoutMs;
        }

        /////////////////////////////////////////////////////////////////////
        public void SetGlobalDefaultMedia(string defmedia)
        {
            this.DefaultMedia = defmedia;
        }


        // private var inits
        private void _Init()
        {
            // create the queue contaiing a jobhandler and a exception raising facility
            if (jobQueue == null)
            {
                jobQueue = new TextTransactionProcessingQueue(
                   new TextTransactionProcessingQueue.appJobHandlerDelegate(CoreExecuteTextTransactionItem),
                   new TextTransactionProcessingQueue.appIntervalDelegate(TimerCallback),
                   2000, 
                   new TextTransactionProcessingQueue.appJobExceptionHandler(CoreExecExceptionHandler)
                 );
            }

        }

        /// <summary>
        /// creates a new socket tcp server to receive inbound traffic
        /// </summary>
        /// <param name="protocol"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool CreateIncomingFNPSocketServer(string host, int port, string protocol, bool isTextProtocol)
        {
            if (this.srvr == null)
            {
                Trace.Info("CommMgr.CreateIncFNPSocketSrvr: Enable INBOUND FNP for host: " + host + " port: " + port.ToString() + " protocol: " + protocol);

                this.srvr = new Norvinia.Media.SocketTcpServer(this.IncomingNetworkConnEvHandler);
                if (this.srvr.Open(host, port, protocol, isTextProtocol))
                {
                    return true;
                }
                else
                {
                    this.srvr.Close();
                    this.srvr = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// handles incoming client connections of the socket server
        /// </summary>
        // this is the network client connection event delegate
        // called n CreateIncomingFNPSocketServer
        private bool IncomingNetworkConnEvHandler(Norvinia.Media.SocketTcpServer server, bool connected, Norvinia.Media.SocketTcpServerClientInfo ci)
        {
            string msg = "CommMgr.IncoNetConnEvHandler: INBOUND FNP ConnId=" + ci.uniqueConnId + " @";

            if (connected == true)
            {
                NetworkConnection eNet = null;
                try
                {
                    eNet = new NetworkConnection(ci.media, ci.protocol, new NetworkConnection.HandleNetworkConnectionEventDlg(this.HandleNetworkConnectionEvent));
                    // this mark effects also when we receive the close event and how
                    // we should go about the closing operations or not.
                    eNet.AppIsInbound = true;  // by definition! we are only server !
                }
                catch (Exception x)
                {
                    Norvinia.Diagnostics.Trace.Error(msg.Replace("@", "-CONNECTION REJECTED NetworkConnection creation Exception occured  " + x.Message));
                    eNet = null;
                }
                if (AddExistingNetworkConnection(ci.uniqueConnId, ci.uniqueConnId, ci.protocol, eNet)==0)
                {
                    Norvinia.Diagnostics.Trace.Debug(msg.Replace("@", "+CONNECTED OK+"));
                    return true;
                }
                else
                {
                    Norvinia.Diagnostics.Trace.Warn(msg.Replace("@", "-CONNECTED REJECTED-"));
                    eNet = null;
                    return false;
                }

            }
            // disconnection event
            else
            {
                Norvinia.Diagnostics.Trace.Info(msg.Replace("@", "-DISCONNECTED-"));
            }
            // all that matters is the status of the above check!
            return true;
        }


        // host should assign this so it can be calledback in timely fashion
        public void SetHostEventHandler(CommMngrEvHandler evHandler)
        {
            _commMngrEvHandler = evHandler;
        }

        // when inside mutex, ecexute this to inform outeside in a callback
        public void NotifyHostApplication(cmEventType evType, NetworkConnection net, TextTransactionItem tti)
        {
            if (_commMngrEvHandler != null)
            {
                _commMngrEvHandler(evType, net, tti);
            }
        }


        /////////////////////////////////////////////////////////////////////
        /// simple job management, async job posting
        /////////////////////////////////////////////////////////////////////
        public TextTransactionItem PostJob(string expression)
        {
            Trace.Debug("CommMgr.PostJob (string) " + expression);
            TextTransactionItem tti = new TextTransactionItem(expression);
            DoJobPosting(tti);
            // return it back here so the caller can get notified about THIS object
            // it would be a bit lousy to the caller to call the
            // CommunicationManager.PostJob (string expression, object refObject)
            return tti;
        }

        /////////////////////////////////////////////////////////////////////
        /// simple job management, async job posting with caller context refObject
        /////////////////////////////////////////////////////////////////////
        public TextTransactionItem PostJob(string expression, object refObject)
        {
            Trace.Debug("CommMgr.PostJob with refObj (string) " + expression);
            TextTransactionItem tti = new TextTransactionItem(expression);
            tti.SetRefObject(refObject);
            DoJobPosting(tti);
            // return it back here so the caller can get notified about THIS object
            // in addition to the refObject is GetRefObject()'ed from this
            return tti;
        }


        /////////////////////////////////////////////////////////////////////
        /// simple job management, async with TextTransactionItem
        /////////////////////////////////////////////////////////////////////
        public int PostJob(TextTransactionItem tti)
        {
            int iId = -1; // not assigned correctly yet!
            iId = DoJobPosting(tti);
            return iId;
        }

        /////////////////////////////////////////////////////////////////////
        /// job management with an opt caller context refObject
        /////////////////////////////////////////////////////////////////////
        /// simple job management, async with TextTransactionItem and caller context refObject
        /////////////////////////////////////////////////////////////////////
        public int PostJob(TextTransactionItem tti, object refObject)
        {
            int iId = -1; // not assigned correctly yet!
            tti.SetRefObject(refObject);
            iId = DoJobPosting(tti);
            return iId;
        }


        /////////////////////////////////////////////////////////////////////
        /// synchronous text transaction
        public string TextTrnSynch(string textRequest)
        {
          TextTransactionItem request = new TextTransactionItem(textRequest);
          TextTransactionItem response = ExecJobSynch(request);
          if (response == null)
          {
            Trace.Error("CommMgr.TextTrnSynch: response is null for '" + textRequest + "'");
            return "";
          }
          return response.ToString();
        }


        /////////////////////////////////////////////////////////////////////
        public TextTransactionItem ExecJobSynch(string expression)
        {
            TextTransactionItem tti = new TextTransactionItem(expression);
            return ExecJobSynch(tti);
        }


        /////////////////////////////////////////////////////////////////////
        public TextTransactionItem ExecJobSynch(TextTransactionItem tti)
        {
            // add the job to the work queue and wait until it gets ready with the main worker thread
            DoJobPosting(tti);
            Trace.Debug("CommMgr.ExecJobSynch .. waiting for job #" + tti.GetWorkQueueId().ToString() + " to be done  - START");
            if (jobQueue != null)
            {
                // norvinia jobs are always netw. based
                tti.WaitDone();
            }
            Trace.Debug("CommMgr.ExecJobSynch .. waiting for job #" + tti.GetWorkQueueId().ToString() + " to be done - READY");
            return tti.GetResponse();
        }


        /////////////////////////////////////////////////////////////////////
        /// job management performed by the main worker thread (for JobQueues) 
        /// called also by PostJob*() methods
        /////////////////////////////////////////////////////////////////////
        private int DoJobPosting(TextTransactionItem tti)
        {
            int retId = -1;
            // if an invalid verb then do not allow a DOWNSTREAM posting
            if (tti.GetTextTransactionItemType() == TextTransactionItem.trnType.NOT_SET && tti.Content.to != cCommMngrToAddress)
            {
                Trace.Error("CommMgr.DoJobPosting DownStrm: trnId " + tti.Content.trnid + " Illegal verb '" + tti.Content.origverb + "'. Aborting...");

                // Return a result 
                TextTransactionItem response = new TextTransactionItem("NOT_SET///::cm/");
                response.Content.errorsoccured = 1;
                response.Content.status = "error";
                response.Content.errorStatus = "Unknown verb '" + tti.Content.origverb + "'. Don't know how to process.";
                // response context copying
                CopyTextTrnReqToResFields(tti, response);
                tti.SetResponse(response);
                tti.CallCompletionHandler(response);
                tti.SetDone();

                // do not require a posting to a real network connection
                return retId;
            }

            // ok to Post
            if (jobQueue != null)
            {
                // this is the method where the work 
                // queue is given something to chew and work on
                retId = jobQueue.PostTextTransactionItem(tti);
                Trace.Debug("CommMgr.DoJobPosting DOWNSTRM #" + retId.ToString() + " " + tti.ToString());
            }
            else
            {
                Trace.Error("CommMgr.DoJobPosting DOWNSTRM " + tti.ToString() + " no jobQueue is (still) null(!)");
            }
            return retId;
        }


        /// <summary>
        /// parses a NetConn id either as full media id or as persistent uniqueNetId
        /// </summary>
        /// <param name="network"></param>
        /// <returns></returns>

        NetworkConnection FindNetworkConnection(string uniqueNetworkId, string network)
        {
            // check all opened networks  
            if (_dNetworkConnection.ContainsKey(uniqueNetworkId))
            {
                return _dNetworkConnection[uniqueNetworkId];
            }
            else
            {
                // search for existing nets
                foreach (KeyValuePair<string, NetworkConnection> entry in _dNetworkConnection)
                {
                    if (network.ToLower().IndexOf(entry.Value.GetMedia().GetUniqueConnectionId().ToLower()) >= 0)
                    {
                        NetworkConnection n = entry.Value;
                        return n;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Returns a full list of network connections
        /// Called by internal commands networklist etc
        /// </summary>
        public List<NetworkConnection> GetOpenNetworksList(int oper)
        {
            List<NetworkConnection> lista = new List<NetworkConnection>();

            lock (networkDictionaryLock)
            {
                // Iterate through all open networks  
                foreach (KeyValuePair<string, NetworkConnection> entry in _dNetworkConnection)
                {
                    lista.Add(entry.Value);
                }
            }
            return lista;
        }

        // called by internal command "comm_status"
        public int GetDiagUpStreamMsgCount()
        {
            return this._iCountIncomingUpStreamMessages;
        }

        public int GetDiagUpStreamReqMsgCount()
        {
            return this._iCountIncomingUpStreamReqMessages;
        }

        // called by internal command "comm_status"
        public int GetOpenNetworkCount()
        {
            int iCount = 0;
            lock (networkDictionaryLock)
            {
                iCount = _dNetworkConnection.Count;
            }
            return iCount;
        }

        public int GetNetworkOpenOperationsCount()
        {
            return this._iCountNetworkOpens;
        }


        /// <summary>
        /// debug output about opening and closing a connection
        /// </summary>
        /// <returns></returns>
        private void BigDebugOutputAboutOpenClose(bool isOpen, string uniqConnId)
        {

            Trace.Debug(" ");
            Trace.Debug("+-+------------------------------------------------+-+");
            Trace.Debug("+-+------------------------------------------------+-+");
            Trace.Debug("| |                                                | |");
            if (isOpen)
            {
                Trace.Debug("| |                  O P E N I N G   + + +         | |");
            }
            else
            {
                Trace.Debug("| |                  C L O S I N G    - - -        | |");
            }
            // center the uniqConnId
            Trace.Debug("| |                                                | |");
            int cSpace = 48 - uniqConnId.Length;
            if (cSpace < 0) cSpace = 0;
            Trace.Debug("| |" + "                         ".Substring(0, cSpace / 2) + uniqConnId + "                         ".Substring(0, (cSpace / 2) + (cSpace % 2)) + "| |");
            Trace.Debug("| |                                                | |");
            Trace.Debug("+-+------------------------------------------------+-+");
            Trace.Debug("+-+------------------------------------------------+-+");
            if (!isOpen)
            {
                // tell only at closing
                Trace.Debug("  | Trace.Warns:   " + Trace.GetDiagCounter(Trace.Type.Warn).ToString());
                Trace.Debug("  | Trace.Errors:  " + Trace.GetDiagCounter(Trace.Type.Error).ToString());
                Trace.Debug("  | Trace.Fatals:  " + Trace.GetDiagCounter(Trace.Type.Fatal).ToString());
            }
            Trace.Debug(" ");
        }


        /// <summary>
        /// protected network connection collection (dictionary) function 
        /// (analogous to QS Dcs.cs ProtAccessDcs) 
        /// manipulates the list of connections
        ///
        /// we must know whether we are about to create a new connection (that we should instruct and activate)
        /// or just fetch some existing connection
        /// </summary>
        /// <param name="operation">0: StopWrking 1 : Create 2: Find existing</param>
        /// <param name="net">must be NULL if reading from the list</param>
        /// <param name="uniqueNetworkId">unique network connection id</param>
        /// <param name="dbgCallOrigin">which function called this?</param>
        /// <returns></returns>
        public NetworkConnection ProtAccessNetConns(int operation, string uniqueNetworkId, NetworkConnection net, string dbgCallOrigin)
        {
            NetworkConnection retNet = null; ;

            string dbgOperStr = "ADD";
            if (operation == 0) dbgOperStr = "REMOVE";
            else if (operation == 2) dbgOperStr = "QUERY";

            // count connection accesses
            int dbgConnectionCount;  // DEBUG

            lock (networkDictionaryLock)
            {
                dbgConnectionCount = _dNetworkConnection.Count;
                this._lastConnectionCount = dbgConnectionCount;

                // COMM OPERATION Add    ADD  operation of a NEW connection
                if (operation == 1)
                {
                    // BIG DEBUG DISPLAY !!! //
                    BigDebugOutputAboutOpenClose(true, uniqueNetworkId);


                    if (String.IsNullOrEmpty(net.AppConnectionId)) net.AppConnectionId = uniqueNetworkId;

                    _dNetworkConnection.Add(uniqueNetworkId, net);

                    this._iCountNetworkOpens++;            // stats

                    // BRWLINE20214
                    NotifyHostApplication(cmEventType.OPENED, net, null);

                    // true operation result:
                    retNet = net;

                }
                // COMM OPERATION REMOVE 
                else if (operation == 0)
                {
                    try //BRWLINE20218
                    {
                        // Ongoing session(s) with this network connection ?
                        if (_dNetworkConnection.ContainsKey(uniqueNetworkId))
                        {
                            try
                            {
                                // is this always successuful ?
                                // no: is crashes if a dedicated serial port goes away suddenly!  BRWLINE20219 
                                _dNetworkConnection.Remove(uniqueNetworkId);
                            }
                            catch (Exception x)
                            { 
                                Trace.Error("CommMgr.ProtAccNetConns: (" + dbgCallOrigin + ") REMOVE " + uniqueNetworkId + " caused Exception " + x.Message + ". Suddenly disconnected USB port?");
                            }

                            BigDebugOutputAboutOpenClose(false, uniqueNetworkId);

                            // BRWLINE20214 * CLOSED does not mean there are no network connections
                            // in the system, NOR does it mean it was removed. This call is used to
                            // tell that the connection was dropped and the communication was closed
                            // from our end.
                            NotifyHostApplication(cmEventType.CLOSED, net, null);

                        }
                    }
                    catch (Exception x) // BRWLINE20218
                    {
                        Trace.Error("CommMgr.ProtAccNetConns Exception : " + x.ToString());
                    }
                    // true operation result:  nothing to report, just to return the given connection
                    retNet = net;
                }
                // COMM OPERATION FIND
                else
                {
                    // search with exact match
                    if (_dNetworkConnection.ContainsKey(uniqueNetworkId))
                    {
                        retNet = _dNetworkConnection[uniqueNetworkId];  // OK
                    }
                    else
                    {
                        // search for existing nets
                        foreach (KeyValuePair<string, NetworkConnection> entry in _dNetworkConnection)
                        {
                            // 'entry.Value.GetMedia().GetUniqueConnectionId()' may contain 
                            // tilde characters sometimes which is NOT a network / media separator!
                            if (retNet == null &&
                                uniqueNetworkId.ToLower().IndexOf(entry.Value.GetMedia().GetUniqueConnectionId().ToLower()) >= 0)
                            {
                                retNet = entry.Value;
                            }
                        }
                    }
                }
                _lastConnectionCount = _dNetworkConnection.Count;

            } // lock (networkDictionaryLock)

            Trace.Debug("CommMgr.ProtAccNetConns: (" + dbgCallOrigin + ") LEAVE  " + dbgOperStr + " " + uniqueNetworkId + " LastConnCount: " + _lastConnectionCount.ToString());

            // OK. 
            return retNet;
        }


        // Add an existing NetworkConnection to the list, usually such which was created as a TCP client
        //
        //  returns 0 if ok

        public int AddExistingNetworkConnection(string uniqueNetworkId, string network, string protocol, NetworkConnection eNet)
        {
            Trace.Info("CommMgr.AddNetConn..: Checking new NetConn for n: " + network + " p: " + protocol);

            string err;  // temp var

            // No connections will be added to the collection at this time
            NetworkConnection net = ProtAccessNetConns(2, uniqueNetworkId, eNet, "AddExisting 1");

            if (net == null)
            {
                Trace.Info("CommMgr.AddNetConn..: CREATING new NetConn for n: " + network + " p: " + protocol);
                // we now create it
                if (eNet == null) // this only is not null if we are dealing with a server connection created earlier
                {
                    // Create a NetworkConnection instance for this network type
                    try
                    {
                        net = new NetworkConnection(network, protocol, new NetworkConnection.HandleNetworkConnectionEventDlg(this.HandleNetworkConnectionEvent));
                        // this mark effects also when we receive the close event and how
                        // we should go about the closing operations or not.
                        net.AppIsInbound = false;  // by definition! we are only a client..
                    }
                    catch (Exception x)
                    {
                        err = "CommMgr.AddNetConn: NetworkConnection n:" + network + " p:" + protocol + " creation exception " + x.Message;
                        Trace.Error(err);
                        return 1;
                    }
                }
                else {
                    net = eNet;  //server connections we have already created...
                }
                net.AppConnectionId = uniqueNetworkId;

                // Lock the Networks to add this new session
                ProtAccessNetConns(1, uniqueNetworkId, net, "AddExisting 2");

                // Set the CallBack function
                net.SetCallBackHandler(new NetworkConnection.HandleReceivedNetTransactionItem(this.HandleReceivedNetTransactionItem));

                return 0;
            }
            else
            {
                err = "CommMgr.AddNetConn..: uNId:" + uniqueNetworkId + " n: " + network + " p: " + protocol + " ALREADY EXISTS";
                Trace.Error(err);
                return 1;
            }
        }


        /// <summary>
        /// fills a response with a request fields (sender-receiver swap). many internal commands use this
        /// </summary>
        /// <param name="tti"></param>
        /// <param name="tti2"></param>
        private void CopyTextTrnReqToResFields(TextTransactionItem tti, TextTransactionItem tti2)
        {
            // master procedure inside TextTransactionItem object 
            TextTransactionItem.CopySomeContent(tti, tti2);

            // additional tailoring to the CommunicationsManager context
            tti2.Content.from = cCommMngrToAddress; // ::CM the Communication Manager heaven address
            tti2.Content.to = cCommMngrToAddress; //  ::CM the Communication Manager heaven address
        }


        /// <summary>
        /// handles own internatl commands
        /// returns true as the response is always produced inside this method
        /// </summary>
        private bool InternalCommandHandler(TextTransactionItem.trnType trnType, TextTransactionItem tti)
        {
            // these are  name value atoms, which are folded in the other end...

            List<string> cmid = new List<string>();
            List<string> cmdata = new List<string>();

            TextTransactionItem ttiRes = null;

            string errorStatus = "";
            string s = "";

            this._iInternalCommandsExecuted++;

            string cmd2 = tti.Content.origverb.ToLower();  // case insensitive always

            Trace.Debug("CommMgr.IntCmdHandler. INTERNAL COMMAND '" + cmd2 + "'");

            if (cmd2 == "networklist")
            {

                // this is with our protected access
                List<NetworkConnection> networkConns = GetOpenNetworksList(0);

                foreach (NetworkConnection net in networkConns)
                {
                    s = "{ ";
                    s += " \"inbound\": \"" + net.AppIsInbound.ToString() + "\", ";
                    s += " \"acid\": \"" + net.AppConnectionId.ToString() + "\", ";
                    s += " \"prot\": \"" + net.Protocol.Name + "\", ";
                    s += "  \"inact_ms\": " + net.GetTimeSinceLastActivityMs().ToString() + ", ";
                    s += " \"uci\": \"" + net.Media.GetUniqueConnectionId() + "\" ";
                    s += " }";
                    cmid.Add(net.Media.GetUniqueConnectionId());
                    cmdata.Add(s);
                }
            }
            else if (cmd2 == "serialportlist" || cmd2 == "serialports")  // norvinia convention may2015
            {
                Norvinia.Media.MediaFactory.GetAvailableInterfaces("serial", ref cmid);
                Norvinia.Media.MediaFactory.GetAvailableInterfaces("serial", ref cmdata);
            }
            // getting  FNP internal status, PASSIVE telemetry only please
            else if (cmd2 == "status" || cmd2 == "jobstatus")
            {
                s = "{ ";
                s += " \"jobsexecuted\" : " + this._iCountJobsExecuted.ToString() + ", ";
                s += " \"jobsexceptions\" : " + this._iJobExceptions.ToString() + ", ";
                s += " \"msgsin\" : " + this._iCountIncomingUpStreamMessages.ToString() + ", ";
                s += " \"openconns\" : " + GetOpenNetworksList(0).Count.ToString() + ", ";   // this seems pretty heavy always this call...
                s += " \"internalcmds\" : " + this._iInternalCommandsExecuted.ToString();
                s += " }";

                cmid.Add("commngrstatus");  
                cmdata.Add(s);  
            }
            // unknown verb and no defined internal command
            else
            {
                errorStatus = "Unknown verb '" + cmd2 + "'. Don't know how to process.";
                Trace.Warning("CommMgr.IntCmdHandler: UNKNOWN VERB '" + cmd2 + "'");
            }

            // Return a result 
            ttiRes = new TextTransactionItem(tti.GetTextTransactionItemTypeAsText() + "///::cm/" + cmd2);
 
            if (!String.IsNullOrEmpty(errorStatus))
            {
                ttiRes.Content.errorStatus = errorStatus;
            }
            // default copy
            CopyTextTrnReqToResFields(tti, ttiRes);  // ::cm/ is inside the fn

            // pack the OUTPUT as name-value pairs
            if (cmid != null && cmdata != null)
            {
                for (Int32 ii = 0; ii < cmdata.Count; ii++)  
                {
                    Trace.Debug("CommMgr.IntCmdHandler: " + cmd2 + " Adding id " + cmid[ii]);

                    ttiRes.Data.Add(new TextDataAtom(cmid[ii], cmdata[ii]));
                }
            }


            Trace.Debug("CommMgr.IntCmdHandler: " + cmd2 + " Response " + ttiRes.ToString());

            tti.SetResponse(ttiRes);

            // we are calling the handler from an OUTSIDE WORK CONTEXT thread so this is not mutexed!
            tti.CallCompletionHandler(ttiRes);
            tti.SetDone();

            // return true from this routine no othe ractions were created to remote FNP devices
            return true;
        }


        /// <summary>
        /// main execution handler -- replies back...
        /// NOTE! Open and Close invocation are used with single threded systems
        /// AND inside AsyncTransaction ("between" them), but never inside a queue!
        /// </summary>
        private TextTransactionItem CoreExecuteTextTransactionItem(
                              Int32 iJobId,
                              TextTransactionItem tti)
        {
            bool bPreReply = false;  // return false from an if box code block if workque reply can be sent right away

            NetworkConnection net = null;
            List<TransactionItem> tisExec = null;  // OPEN/CLOSE operations never return to here with processed content, they all reply back inside 

            // native network identifier
            string uniqNetId = tti.network;

            TextTransactionItem tiResult = null;

            // generate thread context identifier
            string currCtx = "CommMgr.CETI v ";

            this._iCountJobsExecuted++;

            // assume a media that is not invalid
            if (String.IsNullOrEmpty(tti.network) && !String.IsNullOrEmpty(this.DefaultMedia))
            {
                tti.network = this.DefaultMedia;
            }
            try
            {
                // note. translate back to full caps network string name reference
                uniqNetId = Norvinia.Media.MediaFactory.GetUniqueConnId(tti.network);
            }
            catch (Exception exys) // BRWLINE21232
            {
                currCtx = currCtx + " #" + iJobId.ToString() + " media problem w/ '" + tti.network + " ";
                Trace.Error(currCtx);
                throw exys;
            }

            currCtx = currCtx + uniqNetId + " #" + iJobId.ToString();

            Trace.Msg(currCtx);

            // addressed to the CommunicationsManager - this handler thread
            if (tti.todevice.ToLower() == cCommMngrToAddress.ToLower())
            {
                // may cause by its side effects a response to be inititated
                bPreReply = InternalCommandHandler(tti.GetTextTransactionItemType(), tti);
                // the call above always triggers a workqueue responses, so we just return here
                if (bPreReply)
                {
                    tiResult = new TextTransactionItem(""); // fake a valid return
                    return tiResult;
                }
            }

            // Get the related network connection ///////////////////////////////////////////////

            net = ProtAccessNetConns(2, uniqNetId, null, "CoreExecTxt 1");

            // possibly create a new network for client connection
            String dbgNetType = "existing";
            if (net == null)
            {
                dbgNetType = "new";
                // we have not accidentally opened a user-closed connection on a buggy client app ?
                if (tti.GetTextTransactionItemType() != TextTransactionItem.trnType.CLOSE)
                {
                    try
                    {
                        // create a new connection using this TCP/Serial connection parameters  // BUGS.335 
                        net = new NetworkConnection(tti.network, tti.protocol, new NetworkConnection.HandleNetworkConnectionEventDlg(this.HandleNetworkConnectionEvent));
                        // this defines the connection type with certainty!
                        net.SetCallBackHandler(new NetworkConnection.HandleReceivedNetTransactionItem(this.HandleReceivedNetTransactionItem));
                        net.AppIsInbound = false;  // by definition! we are only a client..

                        // Configure only newly created network connections...  BUGS.335
                        net.ConfigureConnectionTmoMs(tti.contmoms);

                        // Lock the Networks to add this new session
                        ProtAccessNetConns(1, uniqNetId, net, "CoreExecTxt 2");
                    }
                    catch (Exception x)
                    {
                        Trace.Error(currCtx + "NetworkConn creation exception : " + x.Message);
                        throw x;
                    }
                }
            }


            // mutexed debug output
            Trace.Debug(currCtx + "using " + dbgNetType + " NetConn for " + uniqNetId + " for job # " + iJobId.ToString());

            // negotiate according the protocol, conn state ...
            TextTransactionItem ttiresp;
            switch (tti.GetTextTransactionItemType())
            {
                // self explanatory
                case TextTransactionItem.trnType.OPEN:
                    net.ConfigureConnectionTmoMs(tti.contmoms);
                    net.Connect(); // BRWLINE20028              

                    lock (networkDictionaryLock)
                    {
                    }

                    ttiresp = new TextTransactionItem(tti.GetTextTransactionItemTypeAsText());
                    CopyTextTrnReqToResFields(tti, ttiresp);
                    tti.SetResponse(ttiresp);

                    // tell asap .. 
                    tti.CallCompletionHandler(ttiresp);
                    tti.SetDone();


                    return ttiresp;

                case TextTransactionItem.trnType.CLOSE:
                    if (net != null)
                    {
                        net.StopWorking();

                        ProtAccessNetConns(0, uniqNetId, net, "CoreExecTxt 3/trnType.CLOSE");
                    }

                    lock (networkDictionaryLock)
                    {
                    }

                    ttiresp = new TextTransactionItem(tti.GetTextTransactionItemTypeAsText());

                    CopyTextTrnReqToResFields(tti, ttiresp);
                    tti.SetResponse(ttiresp);

                    // tell asap ..important works both ways!
                    tti.CallCompletionHandler(ttiresp);
                    tti.SetDone();

                    return ttiresp;


                // AV protocol -> norvinia -> original native protocol
                case TextTransactionItem.trnType.GET:
                case TextTransactionItem.trnType.SET:
                case TextTransactionItem.trnType.VALUE:
                case TextTransactionItem.trnType.PING:
                case TextTransactionItem.trnType.WINK:
                case TextTransactionItem.trnType.RESTART:
                case TextTransactionItem.trnType.IDENTITY:
                case TextTransactionItem.trnType.TRANSP:

                    // translate to a list of TransactionItems for the currently open NetworkConnection
                    // Let the NetworkConnection send the TextTransactionItem from this thread. 
                    // It will return results from another thread asynchronous way (callbacks)
                    tisExec = net.TranslateTextTransaction(tti);
                    break;
            }


            // Send messages as the queue is running by now and can throw replies properly 
            // can be executed only if netw. conn. created before this line so:
            if (!bPreReply && tisExec != null && net != null)
            {
                NotifyHostApplication(cmEventType.DOWNSTREAM, net, tti);


                int execResult = -1;
                foreach (TransactionItem ti in tisExec)
                {
                    // series of TransactionItem objects are sent one by one
                    ti.SetOriginalTextTransaction(tti);

                    execResult = net.PostJob(ti);

                    tti.SetNetworkConnectionWorkQueueId(execResult);

                }
            }


            if (tiResult == null)
            {
                tiResult = new TextTransactionItem("");
            }
            return tiResult;
        }


        /// <summary>
        /// HANDLER called only from the single worker thread!
        /// Exception handling for the single worthker thread
        /// The exception handler may include a mutex : debug output or other !
        /// </summary>
        private void CoreExecExceptionHandler(Int32 iJobId, TextTransactionItem req, Norvinia.Queue.ThreadSafeMsgQueueExceptionEventArgs args)
        {
            this._iJobExceptions++;

            Trace.Error("CommMgr.CEXH for job # " + iJobId.ToString());
            Trace.Error("CommMgr.CEXH.. #" + iJobId.ToString() + " EXC msg: " + args.Exception.Message);
            Trace.Debug("CommMgr.CEXH.. #" + iJobId.ToString() + " EXC stack: " + args.Exception.ToString());

            TextTransactionItem ttiRes = new TextTransactionItem();
            ttiRes.SetContent(req.Content);
            ttiRes.SetTextTransactionItemType(req.GetTextTransactionItemType());
            ttiRes.Content.errorStatus = "ComMngrExc: " + args.Exception.Message.Replace("\"", "'");
            req.SetResponse(ttiRes);

            // pass on the remote id = handle
            ttiRes.SetCompletionHandler(req.GetCompletionHandler());
            ttiRes.SetWorkQueueId(req.GetWorkQueueId());
            ttiRes.SetRefObject(req.GetRefObject());
            ttiRes.SetRefObject2(req.GetRefObject2());

            NotifyHostApplication(cmEventType.DOWNSTREAM_EXC, null, req);

            // closes any issue with any object in any state when a crash occurs
            HandleReceivedNetTransactionItem(null, ttiRes, null);
            req.SetDone();
        }


        /// <summary>
        /// this callback is done between jobs from the worker thread
        /// also does not return until work is done !
        /// Used for closing network connections after an idle time
        /// </summary>
        public void TimerCallback()
        {
            // so far to prevent deadlocking: close offending objects only
            List<string> expiredIp = new List<string>();

            int iDuration, iRXQueueCount;

            // Check if all net conns have had activity enough
            lock (networkDictionaryLock)
            {
                // Iterate through all open networks BRWLINE20233
                foreach (KeyValuePair<string, NetworkConnection> entry in _dNetworkConnection)
                {
                    // delta t
                    iDuration = entry.Value.GetTimeSinceLastActivityMs();
                    iRXQueueCount = entry.Value.GetJobQueueItemCount();


                    // jobs waiting but no activity for longer than the forced timeout: close anyway
                    if (iRXQueueCount > 0 && iDuration > ForcedAutoCloseInactTmoMsec && iDuration > AutoCloseInactTmoMsec)
                    {
                        Trace.Error("CommMgr.TimerCB: INACTIVITY FORCED (" + ForcedAutoCloseInactTmoMsec.ToString() + " ms) TIMEOUT with " + iRXQueueCount.ToString() + " jobs waiting, but closing " + entry.Key + " 160117");
                        expiredIp.Add(entry.Key);
                    }
                    // delta t > some arbitrary inactivity limit Norvinia configuration for default is e.g. 30 seconds
                    else if (iDuration > AutoCloseInactTmoMsec)
                    {
                        if (iRXQueueCount == 0)
                        {
                            Trace.Debug("CommMgr.TimerCB: INACTIVITY TIMEOUT, soon closing " + entry.Key);
                            expiredIp.Add(entry.Key);
                        }
                        else
                        {
                            Trace.Debug("CommMgr.TimerCB: INACT TMO time @ " + entry.Key + " but not closing as " + iRXQueueCount.ToString() + " jobs in QUEUE");
                        }
                    }
                }

            }

            // Close Dead Connections without holding up the mutex 
            if (expiredIp.Count > 0)
            {
                foreach (string ip in expiredIp)
                {
                    Trace.Debug("CommMgr.TimerCB: INACTIVITY ( autoclose_tmo_ms=" + this.AutoCloseInactTmoMsec + " ms) closing " + ip);

                    NetworkConnection net = null;
                    lock (networkDictionaryLock)
                    {
                        _dNetworkConnection.TryGetValue(ip, out net);
                    }

                    if (net != null)
                    {
                        // stop work queue and close connection
                        net.StopWorking();
                    }
                }
            }

        } // TimerCallback


        /// <summary>
        /// Blocks until all pending NetworkConnection job queues are empty (at most 45 seconds)
        /// Optionally also stops working, so the work can NOT be continued (after a call here)
        /// </summary>
        public void WaitAllDone(bool bAndStopWorking)
        {
            int iWorkQueueItemCount = 0;

            DateTime dt1 = DateTime.Now;

            // first do the thread context yield so new work queue items get posted
            this.jobQueue.WaitForAllDone();

            lock (networkDictionaryLock)
            {
                foreach (KeyValuePair<string, NetworkConnection> entry in _dNetworkConnection)
                {
                    NetworkConnection net = entry.Value;
                    iWorkQueueItemCount += net.GetJobQueueItemCount();
                }
            }

            Trace.Debug("CommMgr.WaitAllDone( " + bAndStopWorking + "). Jobs in progress = " + iWorkQueueItemCount.ToString());

            // wait in a loop untill done, at most 45 seconds
            do
            {
                iWorkQueueItemCount = 0;
                lock (networkDictionaryLock)
                {
                    foreach (KeyValuePair<string, NetworkConnection> entry in _dNetworkConnection)
                    {
                        NetworkConnection net = entry.Value;
                        iWorkQueueItemCount += net.GetJobQueueItemCount();
                    }
                }

                // greedy busy waiting, well give it at least a bit of wait ...
                if (iWorkQueueItemCount > 0)
                {
                    Thread.Sleep(5);
                }

                DateTime dt2 = DateTime.Now;
                if (iWorkQueueItemCount == 0 || dt2.Subtract(dt1).TotalSeconds >= 45)
                {
                    if (iWorkQueueItemCount > 0)
                    {
                        // aborted after e. 45 sec timeout
                        Trace.Warn("CommMgr.WaitAllDone **ABORTED WAIT** at " + DateTime.Now.Subtract(dt1).TotalSeconds.ToString() + " seconds");
                    }
                    break;
                }
            }
            while (iWorkQueueItemCount > 0);

            Thread.Sleep(20); // always wait a bit.   BRWLINE20218

            Trace.Debug("CommMgr.WaitAllDone ready");

            if (bAndStopWorking)
            {
                this.StopWorking();
            }
        }

        /// <summary>
        /// object shutdown 
        /// seems to be called whn FNP is shutting down indeed
        /// </summary>
        public void StopWorking()
        {
            this.jobQueue.Stop();

            if (this.srvr !=null)
            {
                this.srvr.Close();
                this.srvr = null;
            }

            List<NetworkConnection> rmnl = new List<NetworkConnection>();
            foreach (KeyValuePair<string, NetworkConnection> entry in _dNetworkConnection)
            {
                NetworkConnection net = entry.Value;
                rmnl.Add(net);
            }

            foreach (NetworkConnection net in rmnl)
            {
                try
                {
                    net.Disconnect();
                    net.StopWorking();
                }
                // exception crashes !
                catch (Exception x)
                {
                    Trace.Warn("CommMgr.StopWrking( ): Exception When closing NetworkConnections " + x.Message);
                }
            }

            this._dNetworkConnection.Clear();
        }

        /// <summary>
        /// Handle upsstream message ( responses and unsolicitated inbound traffic )
        /// </summary>
        private void HandleReceivedNetTransactionItem(NetworkConnection net, TextTransactionItem tti, TransactionItem ti)
        {
            this._iCountIncomingUpStreamMessages++;
            string currCtx;
            string uniqNetId = "";
            string workPostedId = "-----";

            // Network connection may not be of the proper type with the 
            // incoming messages...
            if (net != null)
            {
                uniqNetId = net.GetUniqueConnectionId();
            }

            TextTransactionItem ttiReq = tti;

            // This is a BRWLINE0171
            if (ti != null)
            {
                ttiReq = ti.GetOriginalTextTransaction();
                if (ttiReq != null)
                {
                    int dbgInt = ttiReq.GetWorkQueueId();
                    workPostedId = dbgInt.ToString();
                }
            }

            // just the current context
            currCtx = "CommMgr.HRTI ^ " + uniqNetId + " #" + workPostedId + " ";

            // mutexed dbg output
            Trace.Msg(currCtx + "UPSTRM  #" + this._iCountIncomingUpStreamMessages.ToString() + "  " + tti.ToString());

            // assume this upstream/answer matches in number the DOWNSTREAM (i.e. no extra suposed asynch replies) 
            if (ttiReq != null)
            {
                if (tti != ttiReq) // BUG 0170
                {

                    // this is for the store and forward approach and not sending the response back verbatim immediately
                    tti.SetWorkQueueId(ttiReq.GetWorkQueueId());
                    tti.SetRefObject(ttiReq.GetRefObject());
                    tti.SetRefObject2(ttiReq.GetRefObject2());

                    Trace.Msg(currCtx + "UPSTRM RES with rel orig. trn. Will call back!");

                    // never modify the responnse ::SetContent with anything!
                    ttiReq.SetResponse(tti);

                }

                // trndurms calc** 
                DateTime start_ts = ttiReq.Content.c_ts;
                try
                {
                    tti.Content.TrnDurationMs = (int)DateTime.Now.Subtract(start_ts).TotalMilliseconds;
                }
                catch (Exception x)
                {
                    Trace.Error(currCtx + "TrnDurMs calc fails with " + x.Message);
                    tti.Content.TrnDurationMs = 0;
                }
                // trnIntDurms calc **
                DateTime qstart_ts = ttiReq.Content.exec_start_ts;
                try
                {
                    tti.Content.TrnCoreDurationMs = (int)DateTime.Now.Subtract(qstart_ts).TotalMilliseconds;
                }
                catch (Exception x)
                {
                    Trace.Error(currCtx + "TrnCoreDurMs calc fails with " + x.Message);
                    tti.Content.TrnCoreDurationMs = 0;
                }


                ttiReq.Content.TrnDurationMs = tti.Content.TrnDurationMs;

                // remember the last transaction per connection
                lock (_dLastTransactions)
                {
                    if (_dLastTransactions.ContainsKey(uniqNetId))
                    {
                        _dLastTransactions[uniqNetId] = ttiReq;
                    }
                    else
                    {
                        _dLastTransactions.Add(uniqNetId, ttiReq);
                    }
                }

                // ALWAYS ! tell it has a response and provide the result string
                ttiReq.CallCompletionHandler(tti);

                // this is the entire point of WaitDone()-like synchronous usage
                ttiReq.SetDone(); // BRWLINE20046
            }
            // this piece of tti is something that we in fact did not request
            else
            {
                String errorStatus = currCtx + "UPSTRM REQ - not rel. trn initiated by us. (!) No handler yet! nId: " + uniqNetId;
                Trace.Warn(errorStatus);

                // diag statistics
                this._iCountIncomingUpStreamReqMessages++;

                // unsolicited messages are passed on to the host application
                NotifyHostApplication(cmEventType.UPSTREAM, net, tti);
            }

        }

        /// <summary>
        /// called from NetworkConnection class this handles Connect()/Disconnect() 
        /// with server and might be called also from the main FNP flie
        /// </summary>
        private void HandleNetworkConnectionEvent(bool connected, NetworkConnection net)
        {
            if (connected == true)
            {
                Trace.Info("CommMgr.HndleNetConnEv: CB fr NetConn +CONNECTED+  cId: '" + net.AppConnectionId + "' mId: '" + net.Media.GetUniqueConnectionId() + "'");
            }
            else if (connected == false)
            {
                Trace.Info("CommMgr.HndleNetConnEv: CB fr NetConn -DISCONNECTED-  cId: '" + net.AppConnectionId + "' mId: '" + net.Media.GetUniqueConnectionId() + "'");

                // removes the collectiton reference to a network connection object
                ProtAccessNetConns(0, net.AppConnectionId, net, "HdnleNetConnEv");
            }
        }
    };
}
