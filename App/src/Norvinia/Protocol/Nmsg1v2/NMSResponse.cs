/*
 * Holds a device's answer to a request as a list of received NMSContent items, with Valid marking
 * whether it is usable and a general error text for when it is not. Constructors either start
 * empty, take one or more contents and mark the response valid, or take an error string and mark
 * it invalid; AddContent appends more contents later. Several accessors read the first content and
 * need at least one, while the two device getters guard the empty case and return address 0.
 */
namespace Norvinia.Protocol.Nmsg1v2 {
    //	Response Transaction Item, encapsulates response from device
    //	-	empty on invalid response
    //	-	general error if not invalid packet but invalid operation
    //
    //	NMSResponse or error is constructed from received frame
public class NMSResponse : Norvinia.Protocol.Transaction.Response
{
    /// <summary>
    /// The text returned for an invalid response unless the error constructor replaces it.
    /// </summary>
    protected string _generalError =	"empty (invalid)";
    protected System.Collections.Generic.List<NMSContent> _responses = new System.Collections.Generic.List<NMSContent>();

    protected NMSFrame _trFrame;

    /// <summary>
    /// Leaves _responses empty; contents arrive through AddContent, as in
    /// NMSRequest.CreateResponse.
    /// </summary>
    public NMSResponse( Norvinia.Protocol.Transaction.Request req ) : base(req)
    {
        //  Base does everything we need
    }

    public NMSResponse( Norvinia.Protocol.Transaction.Request req, NMSContent c ) : base(req)
    {
        _responses.Add( c);
        this.Valid = true;
    }

    public NMSResponse(  Norvinia.Protocol.Transaction.Request req, System.Collections.Generic.List<NMSContent> c) : base(req) 
    {
        _responses.AddRange( c ) ;
        this.Valid = true;
    }

    public NMSResponse( Norvinia.Protocol.Transaction.Request req, string error) : base(req 
    ) 
    {
        _generalError = error;
        this.Valid = false;
    }

    public void AddContent( System.Collections.Generic.List<NMSContent> c)
    {
        if ( c != null )
        {	_responses.AddRange( c ) ;	}
    }

    /// <summary>
    /// This method and GetAllContent both hand out the internal list itself, so changes made by
    /// callers affect this response.
    /// </summary>
    public System.Collections.Generic.List<NMSContent> GetResponses()
    {
        return _responses;
    }

    public System.Collections.Generic.List<NMSContent> GetAllContent()
    {
        return _responses;
    }

    public NMSContent GetContent()
    {
        // Returns the first content; an empty list makes the List indexer throw
        // ArgumentOutOfRangeException.
        return _responses[0];
    }

    //  SubSystem sets this
    public void SetRequestId( ushort reqId )
    {
        // Writes into the routing data of the first content only.
        _responses[0].RoutingData.RequestID = reqId;
    }

    public ushort GetRequestId()
    {
        return _responses[0].RoutingData.RequestID ;
    }

    public NMSAddress GetSourceDevice()
    {
        if ( _responses.Count == 0 )	{ return new NMSAddress(0) ; }
        return _responses[0].RoutingData.Source;
    }
    
    public NMSAddress GetDestinationDevice()
    {
        if ( _responses.Count == 0 )	{ return new NMSAddress(0) ; }
        return _responses[0].RoutingData.Destination;
    }

    public Norvinia.Data.Nms1.NMSValueID GetValueId()
    {
        // Only a VALUE command carries an ID here; any other type gives 0.
        if( _responses[0].Command.Type == NMSCommand.commandType.VALUE )
        {
            return (((NMSCommandValue)_responses[0].Command).ValueID) ;
        }
        return (Norvinia.Data.Nms1.NMSValueID)0 ;
    }

    private string responses()
    {
        string r = string.Empty;
        foreach ( NMSContent cc in _responses)
        {
            r += NMSFrameUtil.toString(cc) + "\n" ;
        }
        return r;
    }

    public string Error { get { return this._generalError; } }
    
    //  ToString
    public override string toString()
    {
        // An invalid response prints its error text instead of its contents.
        if ( !this.Valid )
        {	return this._generalError ; }
        return responses();
    }

    //  ToString with indent brackets
    public override string toString(int i)
    {
        return toString() ;
    }

    public NMSFrame CreateFrame()
    {
        return new NMSFrame(this._responses[0]);
    }

    public System.Collections.ObjectModel.ReadOnlyCollection<NMSContent> Responses
    { 
        get
        {
            // Wraps the live list, so callers see later additions but cannot change the list
            // through this view.
            return new System.Collections.ObjectModel.ReadOnlyCollection<NMSContent>( _responses );
        }
    }
}
}
