/*
 * Sets out what an authentication frame must provide: a request template chosen by index, loading
 * from JSON text or an already-parsed LightJsmn, user info, status and error, and serialisation
 * back to JSON.
 */
using Norvinia.Protocol;

namespace ElteRex.NorviniaAuth
{
    public abstract class IAuthFrame
    {
        protected IAuthFrame()
        {
        }

        public abstract string GetRequestTemplate(int index);
        public abstract bool FromJSONMessage(string jsonMsg);
        public abstract void FromParsedJSON(LightJsmn parsedJson);
        public abstract UserInfo GetUserInfo();
        public abstract string GetStatus();
        public abstract string GetError();
        public abstract string ToStringJSONOnlyHeaders(string s);
        public abstract string ToStringJSON();
    }
}
