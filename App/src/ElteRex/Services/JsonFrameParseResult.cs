/*
 * Carries a JSON frame parse outcome: success flag, parsed request or error text, and
 * internal-command data.
 */
namespace ElteRex.Services
{
    public class JsonFrameParseResult
    {
        public bool WentOK { get; set; } = false;
        public netco.ObtaLinLowAPIFrame? JsReq { get; set; } = null;
        public string? ExceptionMsg { get; set; }

        public bool IsInternal { get; set; }
        public string? InternalCommand { get; set; }
    }
}
