/*
 * Sends trace output over UDP. Configure splits a comma-separated server list and connects one
 * UdpClient per entry to a shared port. Write and WriteLine encode each message as UTF-8 and send
 * it as one datagram to every stored client. Close closes those clients, and Flush does nothing
 * because each message is sent at once.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;

namespace Norvinia.Diagnostics
{
	/// <summary>
	/// Trace listener which sends each trace line as a UDP datagram to one or more servers.
	/// </summary>
	public class TraceListenerUDP : TraceListener
	{
		/// <summary>
		/// Clients are keyed by their position in the server list ("0", "1", …).
		/// </summary>
		Dictionary<string, UdpClient> _UDPServerClients;
		string _UDPTraceServers="";
		int _UDPServerPort=20000;

		protected void _Init(){ _UDPServerClients = new Dictionary<string, UdpClient>(); }
		
		public TraceListenerUDP() {_Init(); }
		public TraceListenerUDP(string servers, int port) { _Init(); Configure(servers, port); }

		public override void Write(string message)
		{
			if (EnsureWriter())
			{
				if (NeedIndent) 
					{WriteIndent();}
				SendToUDPTrace(message);
			}
		}

		public override void WriteLine(string message)
		{
			if (EnsureWriter())
			{
				if (NeedIndent)
					{WriteIndent();}
				// No newline is added, so WriteLine sends the same bytes as Write, one datagram
				// per call.
				SendToUDPTrace(message);
			}
		}
        public override void Close()
        {
        	foreach(KeyValuePair<string, UdpClient> kvp in _UDPServerClients)
        	{
        		kvp.Value.Close();
        	}
        }

        public override void Flush()
        {
        	
        }
        
        protected override void WriteIndent()
        {
        }
        
        private bool EnsureWriter()
        {
            return true;
        }
        
		public void Configure(string servers, int port)
		{
			// Close the previous network transmit channels and prepare new ones.
			if(_UDPServerClients.Count>0)
			{
				foreach(KeyValuePair<string, UdpClient> kvp in _UDPServerClients)
				{
					kvp.Value.Close();
				}
			}
			_UDPServerClients.Clear();			
			_UDPTraceServers=servers;
			_UDPServerPort=port;
			// With an empty server list or port 0, no clients exist and SendToUDPTrace returns
			// without sending.
			if(servers.Length==0 || port==0)
				return;
			int index = 0;
			foreach (string target in _UDPTraceServers.Split(','))
			{
				UdpClient client = new UdpClient();
				string keyname = index.ToString();
				index++;
				// For "a,b" and port 20000, client "0" is connected to a:20000 and client "1" to
				// b:20000. Because Connect fixes the destination, Send needs no endpoint.
				client.Connect(target, _UDPServerPort);
				AddOrUpdateUDPTraceSink(keyname, client);
			}
		}
		
		
		protected void AddOrUpdateUDPTraceSink(string keyname, UdpClient client)
		{
			if(_UDPServerClients.ContainsKey(keyname))
			{
				_UDPServerClients[keyname]=client;
				return;
			}
			_UDPServerClients.Add(keyname,client);
		}
		
		protected void SendToUDPTrace(string s)
		{				
			if(_UDPServerPort==0) // Not initialized
				return;
			if(_UDPServerClients.Count==0) // No targets defined
				return;
			byte[] epacket=Encoding.UTF8.GetBytes(s);
			foreach(KeyValuePair<string, UdpClient> kvp in _UDPServerClients)
			{
				try
				{
					kvp.Value.Send(epacket,epacket.Length);
				}
				catch(Exception e)
				{
					// A failed send is printed to the console and does not stop delivery to the
					// remaining servers.
					Console.WriteLine(e.ToString());
				}
			}
		}
	}
}
