/*
 * Builds outgoing NMS transaction requests. Each concrete request sets its operation type, stores
 * a route of source and destination addresses and builds a command; CreateFrame then packs route
 * and command into an NMSContent and an NMSFrame for sending. The constructors call SetRoute and a
 * SetCommand variant before CreateFrame, because CreateFrame reads both fields. CreateFromContent
 * goes the other way and rebuilds a request from content that has already been received. Array
 * operations on a value are encoded as a command-data prefix of one operation byte and an optional
 * 16-bit index. Once a reply arrives, CreateResponse attaches an NMSResponse, which GetResponse
 * hands back to the transaction layer.
 */
namespace Norvinia.Protocol.Nmsg1v2 {
    //	NMS Request wraps content into a transaction
public class NMSRequest : Norvinia.Protocol.Transaction.Request
{
	//	the new response to generate after sending
    private NMSResponse _response ;	//	comes from incoming packet

    /// <summary>
    /// Set either by CreateFrame or by CreateFromContent; GetContent returns it.
    /// </summary>
    private NMSContent _waiting_for;	//	the outgoing packet, becomes NMSContent
    private NMSCommand _command; 
    private NMSRoutingData _route;
    /// <summary>
    /// The frame to send. NMSPrePacketReq assigns it directly instead of going through CreateFrame.
    /// </summary>
    protected NMSFrame _trFrame;

    protected void SetRoute(  NMSAddress from , NMSAddress to )
    {
        _route = new NMSRoutingData(from,to) ;
    }

    protected void SetRoute( NMSAddress from , NMSAddress to , ushort reqId)
    {
        _route = new NMSRoutingData(from,to,reqId) ;
    }

    /// <summary>
    /// Needs _route to be set first by SetRoute or CreateFromContent; pre-formatted requests never
    /// assign a route.
    /// </summary>
    public void SetRequestId( ushort reqId )
    {
        _route.RequestID = reqId;
    }

    public ushort GetRequestId()
    {
        return _route.RequestID ;
    }

    public NMSContent GetContent()
    {
        return _waiting_for;
    }

    /// <summary>
    /// Takes the route and command from the parsed content and maps the command type onto the
    /// transaction operation type. A command type other than the four listed leaves OperType as it
    /// was.
    /// </summary>
    public static NMSRequest CreateFromContent(NMSContent c)
    {
        NMSRequest o = new NMSRequest();
        o._waiting_for = c;
        o._route	= c.RoutingData;
        o._command	= c.Command;
        switch( o._command.Type )
        {
            case NMSCommand.commandType.SETVAL:
                o.OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.SET;
                break;
            case NMSCommand.commandType.GETVAL:
                o.OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.GET;
                break;
            case NMSCommand.commandType.ERROR:
                o.OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.ERROR;
                break;
            case NMSCommand.commandType.VALUE:
                o.OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.VALUE;
                break;
        }
        // The frame is built straight from the given content, so no CreateFrame call is needed
        // here.
        o._trFrame = new NMSFrame(c);
        // No reply yet; CreateResponse fills this in later.
        o._response = null;
        return o;
    }

    public override Norvinia.Protocol.Transaction.Response GetResponse()
    {
        return _response;
    }

    /// <summary>
    /// Encodes an array operation as command data: one operation byte, then two index bytes (high
    /// byte first) when the operation addresses one item, then the payload when the operation
    /// carries data. For example, SetItem with index 300 and data {7,8} gives anum 1+2+2=5 and the
    /// bytes {code, 0x01, 0x2C, 7, 8}. GetItemCount gives just {code}, and aIdx is ignored.
    /// </summary>
    protected byte[] CreateArrayCmdData( NmsConsts.ACMD arrCmd,
                                         ushort aIdx,
                                         byte[] data )
    {
        int anum = 1;
        bool bIdx = true;
        bool bData = false;
        int dlen = 0;
        switch( arrCmd )
        {
            case NmsConsts.ACMD.GetMaxSize:
                bIdx = false; bData = false; break;
            case NmsConsts.ACMD.GetItemCount:
                bIdx = false; bData = false; break;
            case NmsConsts.ACMD.DeleteAllItems:
                bIdx = false; bData = false; break;
            case NmsConsts.ACMD.GetAllItems:
                bIdx = false; bData = false; break;
            case NmsConsts.ACMD.AddNewItem:
                bIdx = false; bData = true; break;
            case NmsConsts.ACMD.SetItem:
                bIdx = true; bData = true; break;
            case NmsConsts.ACMD.GetItem:
                bIdx = true; bData = false; break;
            // An unknown code is traced but still encoded: bIdx keeps its initial true, so the
            // index is written, and no data is added.
            default:
            Norvinia.Diagnostics.Trace.Error( "[ProtNms.]NmsTrnItems.CreatArrCmdData: " +
            "UNSUPPORTED Array operation " + (int)arrCmd ) ;
                break;
        }
        if ( bIdx )
        {
            anum += 2;
        }
        // A null payload on a data-carrying operation yields no data bytes rather than failing.
        if ( bData && data != null )
        {
            dlen = data.Length;
            anum += data.Length;
        }
        Norvinia.Diagnostics.Trace.Debug( "[ProtNms.]NmsTrnItem.CreatArrCmdData: "+
            "Array." + NmsConsts.GetACmdName(arrCmd) +
            " IDX=" + bIdx + " [" + aIdx + "] DLEN=" + dlen ) ;
        int cidx = 0;
        byte[] cdata = new byte[anum];
        cdata[cidx++] = (byte)(int)arrCmd;
        if ( bIdx )
        {
            cdata[cidx++] = (byte)( aIdx >> 8 );
            cdata[cidx++] = (byte)( aIdx & (0xFF) );
        }
        if ( bData && data != null )
        {
            data.CopyTo( cdata, cidx );
        }
        return cdata;
    }

    /// <summary>
    /// When GetSingleArrayOpIndex returns 0 or more, the read is sent as a set-value command whose
    /// data is a GetItem prefix with that index. Otherwise a plain get-value command is used.
    /// </summary>
    protected void SetCommand( Norvinia.Data.Nms1.NMSValueID nmsId )
    {
        int idx = GetSingleArrayOpIndex();
        if ( idx < 0 )
        {
            _command = new NMSCommandGetVal( nmsId ) ;
        }
        else
        {
            byte[] cdata = CreateArrayCmdData( NmsConsts.ACMD.GetItem,
                                               (ushort)idx, null );
            _command = new NMSCommandSetVal( nmsId, cdata ) ;
        }
    }

    //  arrCmd ends up as the first byte of command data
    //  arrCmd.None means SetItem if idx>=0 or none for a normal setVal
    protected void SetArrayCommand( Norvinia.Data.Nms1.NMSValueID nmsId,
                                    NmsConsts.ACMD aCmd,
                                    byte[] data )
    {
        int idx = GetSingleArrayOpIndex();
        //  Array command makes sense only for a single array op
        //  where we have a proper index
        if ( idx >= 0 )
        {
            if ( aCmd == NmsConsts.ACMD.None )
            {
                aCmd = NmsConsts.ACMD.SetItem;
            }
        }
        // With a negative index, aCmd is passed through unchanged, and the overload below ignores
        // it and sends data as a plain set value.
        SetArrayCommand( nmsId, aCmd, idx, data );
    }

    /// <summary>
    /// For example, SetItem with arrIdx 2 and data {5} produces the command data {code, 0x00, 0x02,
    /// 5}; arrIdx -1 with the same data sends just {5}.
    /// </summary>
    protected void SetArrayCommand( Norvinia.Data.Nms1.NMSValueID nmsId,
                                    NmsConsts.ACMD aCmd,
                                    int arrIdx,
                                    byte[] data )
    {
        if ( arrIdx >= 0 )
        {
            //  Array op
            byte[] cdata = CreateArrayCmdData( aCmd, (ushort)arrIdx, data );
            _command = new NMSCommandSetVal( nmsId, cdata ) ;
        }
        else
        {
            //  No index, whole array operation, do not create array command
            _command = new NMSCommandSetVal( nmsId, data ) ;
        }
    }

    /// <summary>
    /// Passes ACMD.None, so a single-element transaction becomes SetItem and anything else becomes
    /// a plain set value.
    /// </summary>
    protected void SetCommand(  Norvinia.Data.Nms1.NMSValueID nmsId, byte[] data)
    {
        SetArrayCommand( nmsId, NmsConsts.ACMD.None , data );
    }

    /// <summary>
    /// Requests every value at once with a command that takes no value ID.
    /// </summary>
    protected void SetCommandAllValues()
    {
        int idx = GetSingleArrayOpIndex();
        _command = new NMSCommandGetAllValues() ;
    }

    /// <summary>
    /// Reads the value ID from whichever command subtype is held. ERROR and any other type fall
    /// through to 0 cast to NMSValueID.
    /// </summary>
    public Norvinia.Data.Nms1.NMSValueID GetValueId()
    {
        switch( _command.Type )
        {
            case NMSCommand.commandType.SETVAL:
                return(((NMSCommandSetVal)_command).NMSValueID) ;
            
            case NMSCommand.commandType.GETVAL:
                return(((NMSCommandGetVal)_command).ValueID) ;
            
            case NMSCommand.commandType.VALUE:
                return(((NMSCommandValue)_command).ValueID) ;
        }
        return (Norvinia.Data.Nms1.NMSValueID)0 ;
    }

    public NMSAddress GetSourceDevice()
    {
        return _route.Source;
    }
    
    public NMSAddress GetDestinationDevice()
    {
        return _route.Destination;
    }
    
    public NMSFrame GetFrame()
    {
        return _trFrame;
    }

    /// <summary>
    /// Must run after the route and command are set, since it packs the current _route and
    /// _command. Calling it again rebuilds both the content and the frame from the fields as they
    /// stand.
    /// </summary>
    protected void CreateFrame()
    {
        _waiting_for = new NMSContent( _route, _command) ;
        _trFrame = new NMSFrame( _waiting_for) ;
    }

    public void Record(NMSContent c)
    {
    }

    /// <summary>
    /// Replaces any earlier response with a new one bound to this request. A null list leaves that
    /// response empty, because AddContent skips null.
    /// </summary>
    public void CreateResponse(System.Collections.Generic.List<NMSContent> c)
    {
        _response = new NMSResponse(this) ;
        _response.AddContent( c );
    }

    //  ToString
    public override string toString()
    {
        return NMSFrameUtil.toString(this._trFrame.Content);
    }
}

    //  Transaction Item
    //  Request for reading all device values, fault data etc...
public class NMSGetAllValuesRequest : NMSRequest
{
    /// <summary>
    /// Follows the required order: operation type, route, command, then frame.
    /// </summary>
    public NMSGetAllValuesRequest( NMSAddress from, NMSAddress to )
    {
        OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.GETALL ;
        SetRoute(from,to) ;
        SetCommandAllValues(  ) ;
        CreateFrame(); 
    }
}

    //  Request for writing value to device
public class NMSSetValueRequest : NMSRequest
{
    /// <summary>
    /// valueData goes through SetCommand, so in a single-element transaction it gets a SetItem
    /// array prefix.
    /// </summary>
    public NMSSetValueRequest(  NMSAddress from, // req source address
                                NMSAddress to, // req dest address
                                Norvinia.Data.Nms1.NMSValueID nmsId, // value
                                byte[] valueData)
    {
        OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.SET;
        SetRoute(from, to);
        SetCommand(nmsId, valueData);
        CreateFrame();
    }

    /// <summary>
    /// Copies state from an earlier transaction item before setting this request's own operation
    /// type, route and command.
    /// </summary>
    public NMSSetValueRequest(  ref Norvinia.Protocol.Transaction.TransactionItem pTi,
                                NMSAddress from, // req source address
                                NMSAddress to, // req dest address
                                Norvinia.Data.Nms1.NMSValueID nmsId, // value
                                byte[] valueData)
    {
        CopyFrom(ref pTi);
        OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.SET;
        SetRoute(from, to);
        SetCommand(nmsId, valueData);
        CreateFrame();
    }

    public NMSSetValueRequest(ref Norvinia.Protocol.Transaction.TransactionDataList prevBDAList,
                                NMSAddress from, // req source address
                                NMSAddress to, // req dest address
                                Norvinia.Data.Nms1.NMSValueID nmsId, // value
                                byte[] valueData)
    {
        // Takes data over from the previous transaction data list before building the frame.
        CopyBDADataFrom(ref prevBDAList);
        OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.SET;
        SetRoute(from, to);
        SetCommand(nmsId, valueData);
        CreateFrame();
    }

    /// <summary>
    /// aCmd lets the caller choose the array operation, such as AddNewItem, instead of the default
    /// SetItem. It only takes effect when GetSingleArrayOpIndex reports an index.
    /// </summary>
    public NMSSetValueRequest(ref Norvinia.Protocol.Transaction.TransactionDataList prevBDAList,
                                NMSAddress from, // req source address
                                NMSAddress to, // req dest address
                                Norvinia.Data.Nms1.NMSValueID nmsId, // value
                                NmsConsts.ACMD aCmd,
                                byte[] valueData)
    {
        CopyBDADataFrom(ref prevBDAList);
        OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.SET;
        SetRoute(from, to);
        SetArrayCommand(nmsId, aCmd, valueData);
        CreateFrame();
    }
}

    //  Request for reading value from device
public class NMSGetValueRequest : NMSRequest
{
    public NMSGetValueRequest(  NMSAddress from, // req source address
                                NMSAddress to , // req dest address
                                Norvinia.Data.Nms1.NMSValueID nmsId)
    {
        OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.GET;
        SetRoute(from, to);
        SetCommand(nmsId);
        CreateFrame();
    }
    
    public NMSGetValueRequest(  ref Norvinia.Protocol.Transaction.TransactionItem pTi,
                                NMSAddress from, // req source address
                                NMSAddress to , // req dest address
                                Norvinia.Data.Nms1.NMSValueID nmsId)
    {
        CopyFrom(ref pTi);
        OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.GET;
        SetRoute(from, to);
        SetCommand(nmsId);
        CreateFrame();
    }

    /// <summary>
    /// copyData selects CopyFrom or CopyFromNoData for taking over the earlier item's state.
    /// </summary>
    public NMSGetValueRequest(  ref Norvinia.Protocol.Transaction.TransactionItem pTi,
                                NMSAddress from, // req source address
                                NMSAddress to,
                                Norvinia.Data.Nms1.NMSValueID nmsId,
                                bool copyData)
    {
        if ( copyData )
        {
            CopyFrom(ref pTi);
        }
        else
        {
            CopyFromNoData( ref pTi );
        }
        OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.GET;
        SetRoute(from, to);
        SetCommand(nmsId);
        CreateFrame();
    }

    public NMSGetValueRequest(  ref Norvinia.Protocol.Transaction.TransactionDataList prevBDAList,
                                NMSAddress from, // req source address
                                NMSAddress to , // req dest address
                                Norvinia.Data.Nms1.NMSValueID nmsId)
    {
        CopyBDADataFrom(ref prevBDAList);
        OperType = Norvinia.Protocol.Transaction.TransactionItem.trnOperType.GET;
        SetRoute(from, to);
        SetCommand(nmsId);
        CreateFrame();
    }
} 

    //  Request for pre-formatted packet, no nms id, used for discovery and packets that include
    //  swp addressing information
public class NMSPrePacketReq : NMSRequest
{
    /// <summary>
    /// The packet bytes become the frame as they are; no route or command is set and CreateFrame is
    /// not called.
    /// </summary>
    public NMSPrePacketReq( byte[] packet )
    { 
        _trFrame = new NMSPreFormattedFrame( packet ) ;
    }

    public NMSPrePacketReq( ref Norvinia.Protocol.Transaction.TransactionItem pTi,
                            byte[] packet )
    { 
        CopyFrom(ref pTi);
        _trFrame = new NMSPreFormattedFrame( packet ) ;
    }

    public NMSPrePacketReq( ref Norvinia.Protocol.Transaction.TransactionDataList prevBDAList,
                            byte[] packet )
    { 
        CopyBDADataFrom(ref prevBDAList);
        _trFrame = new NMSPreFormattedFrame( packet ) ;
    }

    /// <summary>
    /// A valid frame is printed as decoded content. Otherwise the bytes collected by GetData are
    /// shown as dash-separated hex pairs, the format of BitConverter.ToString.
    /// </summary>
    public override string toString()
    {
        string sret = string.Empty;
        if( ((NMSPreFormattedFrame)this._trFrame).isValid )
        {
            sret = NMSFrameUtil.toString(this._trFrame.Content);
        }
        else
        {
            System.Collections.Generic.List<byte> data = new System.Collections.Generic.List<byte>();
            this._trFrame.GetData(data);
            sret = "Sending raw data (invalid content): "+ System.BitConverter.ToString(data.ToArray());
        }
        return sret;
    }
}

}
