/*
 * Holds a message body as one byte array, with IsBinary recording whether it was last set from
 * bytes or from a string; strings are stored and read back as UTF-8.
 */
using System.Text;


namespace FenvaNo.BodyHandler;


public class VariantBody
{
    public bool IsBinary=true;
    public bool IsUTF8;

    private byte[] _body;//body data


    public VariantBody(){}


    public VariantBody(byte[] binData){
        SetBin(binData);
    }


    public VariantBody(string textData){
        SetText(textData);
    }


    public string GetText(){
        return this.GetUTF8Text();
    }


    public string GetUTF8Text(){
        return Encoding.UTF8.GetString(this._body);
    }


    public string GetASCIIText(){
        return Encoding.ASCII.GetString(this._body);
    }


    public void SetText(string textBody){
        this.IsBinary=false;
        this._body=Encoding.UTF8.GetBytes(textBody);
    }


    public byte[] GetBin(){
        return (this._body);
    }


    /// <summary>
    /// Keeps the caller's array itself, so later changes to it show through GetBin.
    /// </summary>
    public void SetBin(byte[] newBodyData){
        this.IsBinary=true;
        this._body=newBodyData;
    }


    public int GetLength(){
        if (this._body!=null) {
            return this._body.Length;
        }
        return 0;
    }


    /// <summary>
    /// The hash follows the array instance, not its bytes, so equal contents in different arrays
    /// usually hash differently.
    /// </summary>
    public override int GetHashCode()
    {
        if (this._body==null) {
            return 0;
        }
        return (this._body).GetHashCode();
    }
}
