/*
 * Holds one registered client's name, protocol-and-port address, topics and metadata, plus its
 * registration and last-activity times. Every constructor goes through _init, which gives both
 * times the same current local time and clears Topics. The longer overloads then set Topics and
 * Meta.
 */
using System;

namespace netco {
	public class DynamicRegistrant {
		protected void _init(string name, string protAnPort)
		{
			DtRegistered = DateTime.Now;
			DtLastActive = DtRegistered;
			Name = name;
			ProtocolAndPort = protAnPort;
			Topics = "";
		}
		public DateTime DtRegistered = DateTime.MinValue;
		public DateTime DtLastActive = DateTime.MinValue;
		public string Name = "";
		public string UserName = "";
		public string MachineName = "";
		public string ProtocolAndPort = "";
		public string Topics = "";
		public string Meta = "";
		public DynamicRegistrant() { _init("", ""); }
		public DynamicRegistrant(string nameIn, string protAndPortIn) { _init(nameIn, protAndPortIn); }

		public DynamicRegistrant(string nameIn, string protAndPortIn, string topicsIn)
		{
			_init(nameIn, protAndPortIn);
			Topics = topicsIn;
		}

		public DynamicRegistrant(string nameIn, string protAndPortIn, string topicsIn, string _meta)
		{
			_init(nameIn, protAndPortIn);
			Topics = topicsIn;
			Meta = _meta;
		}
	}
}
