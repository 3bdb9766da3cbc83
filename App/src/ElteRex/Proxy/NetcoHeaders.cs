/*
 * Holds a flat set of request header values: two integer options defaulting to zero, several
 * strings defaulting to empty, and a boolean flag defaulting to false.
 */
namespace ElteRex.Proxy;

public class NetcoHeaders
{
	// options
	public int itrn { get; set; } = 0;
	public int atrn { get; set; } = 0;

	// properties
	public string src { get; set; } = string.Empty;
	public string dst { get; set; } = string.Empty;
	public string sfunc { get; set; } = string.Empty;
	public string dfile { get; set; } = string.Empty;
	public bool is_sync {get; set;} = false;

	public string userid { get; set; } = string.Empty;
	public string se_uid { get; set; } = string.Empty;
	public string se_sid { get; set; } = string.Empty;

}
