using System;

namespace Norvinia.Protocol.Nmsg1v2
{
	/// <summary>
	/// Requests carry even IDs. GetResponse gives the odd ID a reply uses, so 10 is answered as 11.
	/// </summary>
	public class NMSRequestID
    {
	    private const int _step = 2;
		private const int _randomMax = 65533;
		private static Random _rand = new Random(DateTime.Now.Millisecond);
		
		private ushort _reqId = _step;		// "Request ID" is used to detect each frame

		public ushort ID
		{
			get { return _reqId; }
		}

		public NMSRequestID(bool randomize)
		{
			if (randomize)
			{
				Randomize();
			}
		}
		public NMSRequestID(ushort baseID)
		{
			// Rounds down to even: 7 becomes 6.
			_reqId = (ushort)(baseID - (baseID % 2));
		}

		public ushort Randomize()
		{
			_reqId = GetRandom();
			// Returns the new random ID and advances past it.
			return GetAndIncrement();
			
		}

		/// <summary>
		/// random even value below _randomMax
		/// </summary>
		/// <returns></returns>
		private ushort GetRandom()

		{
			// The range is 0 to 65532 before evening, so the result is even and at most 65532.
			ushort newStart = (ushort)(_rand.Next() % _randomMax);
			return (ushort)(newStart - (newStart % 2)); //make even    
		}
 
		/// <summary>
		/// get current value, than increment
		/// </summary>
		/// <returns></returns>
		public ushort GetAndIncrement()
		{
			ushort retVal = _reqId;
			Increment();
			return retVal;
		}

		/// <summary>
		/// would be better place to GetResponse() in NMSContent class, but we want communication protocol to be totally independend on Request class level
		/// </summary>
		/// <param name="request"></param>
		/// <returns></returns>
		public static ushort GetResponse(ushort request)
		{
			// The ushort cast wraps 65535 to 0.
			return (ushort)(request+1);
		}
		

		private void Increment()
		{
			if (_reqId >= _randomMax)			//0..65533, reserve 65534/65535 for MBuS-TCP retries, see MagMBusController
			{
				_reqId = 0;
			}
			// After a wrap the next ID is 2.
			_reqId = (ushort)(_reqId + _step);
		}

	};
}
