/*
 * Pairs a name with a handler delegate that takes IchReqHandlerArgs.
 */
namespace netco {
	public class IchReqHandlerDef {
		public string Name;
		public IchReqHandler Handler;
		public IchReqHandlerDef(string name, IchReqHandler handler) {
			Name = name;
			Handler = handler;
		}
		public delegate void IchReqHandler(IchReqHandlerArgs args);
	}
}
