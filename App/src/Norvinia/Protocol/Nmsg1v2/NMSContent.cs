using System.Collections.Generic;
using Norvinia.Conversions;

namespace Norvinia.Protocol.Nmsg1v2
{
	/// <summary>
	/// Represnetation of frame content, that represents NMSv1 or NMSv2 message
	/// </summary>
	public class NMSContent : IProtocolFrame
	{
		private NMSRoutingData _routing;
		private NMSCommand _command;

		private int _arrIdx = -1;

		private int _protoOpt;
		private int _protoOptPar;
		public NMSRoutingData RoutingData
		{
			get { return _routing; }
		}
		public NMSCommand Command
		{
			get { return _command; }
		}
		/// Last read array index for this message, when available (-1 if not)
		/// but it will be available for ARRAYs (out from NMSMessageList class)
		/// was incoming or sent
		public int ArrIdx
		{
			get { return _arrIdx; }
			set
			{
				_arrIdx = value;
			}
		}


		public int ProtoOpt { get{return _protoOpt;} set{_protoOpt = value;}}
		public int ProtoOptPar { get { return _protoOptPar; } set { _protoOptPar = value; } }


		public NMSAddress From { get { return _routing.Source; } set { _routing.ForceSrcAddress(value); } }
		public NMSAddress To { get { return _routing.Destination; } set { _routing.ForceDestAddress(value); } }

		protected void _Init()
		{
			_arrIdx = -1;
		}
		

		// create new request
		public NMSContent(NMSRoutingData rdata, NMSCommand command)
		{
			_Init();

			_routing = rdata;
			_command = command;
		}

		// parse (decodeFromIncomingData)
		public NMSContent(List<byte> data)
		{
			_Init();

			_routing = new NMSRoutingData(data.GetRange(0, 8));

			//Creates specific command-subclass based on given data
			_command = NMSCommandUtil.commandFactory(data.GetRange(8, data.Count - 8));
		}

		/// <summary>
		/// Encode NMS message 
		/// </summary>
		/// <param name="list"></param>
		public void GetData(List<byte> list)
		{
			
			_routing.GetData(list);
			_command.GetData(list);
		}
	}
}
