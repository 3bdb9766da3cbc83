using System;
using System.Collections.Generic;
using Norvinia.Conversions;

namespace Norvinia.Protocol.Nmsg1v2
{
	/**
	 * 
	 RF_WAIT         Basically should be setup to 0, because it is not used.
					System will treat all messages with this flag as 
					unreliable (i.e. irregularly data updates). 
					It is inherited from protocol3, but currently isn't in use.

	RF_MULTICAST    Means that message is multicast (i.e. sent to several 
					devices at time).  

	RF_REQRES       Means that uT3 wants to receive response. 
					Normally, all messages (including responses to 
					device discovery) must have 
					this flag to enable communication.

	RF_WAIT=0x01, RF_MULTICAST=0x10, RF_REQRES=0x20);*/
	/// <summary>
	/// Routingdata for NMSProtokol:
	/// RoutingFlags, RequestID, DstAddr, SrcAddr, TTL
	/// </summary>
	public class NMSRoutingData
	{
		/// <summary>
		/// Flag bits may be ORed together into Flags.
		/// </summary>
		public enum rflags { RF_WAIT = 0x01, RF_MULTICAST = 0x10, RF_REQRES = 0x20 };

		/// <summary>
		/// Wire size in bytes: flags 1, request ID 2, destination 2, source 2, TTL 1.
		/// </summary>
		public const int Lenght = 8;
		
		private byte _flags;

	
		public byte Flags
		{
			get { return _flags; }
			set { _flags = value; }
		}

		/// <summary>
		/// Destination Address (max 4094+subunit)
		/// </summary>
		public NMSAddress Destination { get { return _daddr; } }

		/// <summary>
		/// Source address 
		/// </summary>
		public NMSAddress Source { get { return _saddr; } }

		/// <summary>
		/// Request ID is used to detect each frame
		/// </summary>
		public ushort RequestID { get { return _reqId; } set { _reqId = value; } }	

	    /// <summary>
		/// Time To Live (in seconds) 
		/// </summary>
		public byte TTL { get { return _ttl; } set { _ttl = value; } }


		/// <summary>
		/// used by MBus only to speak with some devices
		/// </summary>
		/// <param name="src"></param>
		public void ForceSrcAddress(NMSAddress src)
		{
			_saddr = src;
		}

		public void ForceDestAddress(NMSAddress dst)
		{
			_daddr = dst;
		}

		/// <summary>
		/// Default TTL for every constructor except the copy and decode ones, which take it from
		/// their source.
		/// </summary>
		private byte _ttl = 250;
		private NMSAddress _daddr;
		private NMSAddress _saddr;
		private ushort _reqId;



		/// <summary>
		/// Constructor for RoutngData
		/// Creates a new RoutingData object, containes route information for a 
		///     NMS Connection.
		/// </summary>
		/// <param name="source">Sourceaddress</param>
		/// <param name="destination">Destinationaddress</param>
		public NMSRoutingData(NMSAddress source, NMSAddress destination)
		{
			_daddr = destination;
			_saddr = source;
			// Flags start at 0 here and in the request-ID constructor.
			_reqId = 2;
		}
		
		/// <summary>
		/// Constructor for RoutngData
		/// Creates a new RoutingData object, containes route information for a 
		///     NMS Connection.
		/// </summary>
		/// <param name="prevRoutingData">copy constructor</param>
		public NMSRoutingData(NMSRoutingData prevRoutingData)
		{
			// The address objects are shared, not copied. NMSAddress exposes no way to change its
			// value.
			_flags = prevRoutingData._flags;
			_reqId = prevRoutingData._reqId;
			_daddr = prevRoutingData._daddr;
			_saddr = prevRoutingData._saddr;
			_ttl = prevRoutingData._ttl;
		}

		/// <summary>
		/// Changes target (src = oldDest, dest = oldSrc)
		/// </summary>
		public void Reverse()
		{
			// Only the addresses swap. Flags, request ID and TTL are kept.
			NMSAddress tmp = _daddr;
			_daddr = _saddr;
			_saddr = tmp;
		}

		/// <summary>
		/// Constructor for RoutngData
		/// Creates a new RoutingData object, containes route information for a 
		///     NMS Connection.
		/// </summary>
		/// <param name="source">custom Sourceaddress</param>
		/// <param name="destination">custom Destinationaddress</param>
		/// <param name="reqId">custom request id</param>
		public NMSRoutingData(NMSAddress source, NMSAddress destination, ushort reqId)
		{
			_daddr = destination;
			_saddr = source;
			_reqId = reqId;
		}



		/// <summary>
		/// Decapsulate RoutingData out of input data list
		/// </summary>
		/// <param name="data">data from incoming package</param>
		public NMSRoutingData(List<byte> data) 
		{
			// Needs at least Lenght bytes, in the order GetData writes them. Addresses go through
			// the ushort conversion, so subunit bits are kept.
			_flags = data[0];
			_reqId = ByteConverter.FromNetData(data.GetRange(1, 2).ToArray());
			_daddr = (NMSAddress)ByteConverter.FromNetData(data.GetRange(3, 2).ToArray());
			_saddr = (NMSAddress)ByteConverter.FromNetData(data.GetRange(5, 2).ToArray());
			_ttl = data[7];
		}

		/// <summary>
		/// add routingdata to list
		/// </summary>
		/// <param name="data">list where data should be appended</param>
		public void GetData(List<byte> data)
		{
			// Both addresses must be set, because the ushort conversion reads the object's packed
			// value.
			data.Add(_flags);
			data.AddRange(ByteConverter.ToNetData(_reqId));
			data.AddRange(ByteConverter.ToNetData((ushort)_daddr));
			data.AddRange(ByteConverter.ToNetData((ushort)_saddr));

			data.Add(_ttl);
		}

	}
}
