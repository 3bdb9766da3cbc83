/*
 * Holds an already encoded frame, and GetData appends it unchanged. The content between the 3-byte
 * header and the 2-byte checksum is parsed only for inspection, and a parse failure clears
 * isValid.
 */
using System;
using System.Collections.Generic;

namespace Norvinia.Protocol.Nmsg1v2
{
	public class NMSPreFormattedFrame : NMSFrame
	{
		public bool isValid { get { return _valid; } }
		List<byte> fullFrame = new List<byte>();

		bool _valid = true;

		public NMSPreFormattedFrame(byte[] data) : base(null)
		{
			fullFrame.AddRange(data);
			try
			{
				this._content = new NMSContent(fullFrame.GetRange(3, fullFrame.Count - 5));
			}
			catch (Exception)
			{
				_valid = false;
			}
		}

		public override void GetData(List<byte> list)
		{
			list.AddRange(fullFrame);
		}

	}
}
