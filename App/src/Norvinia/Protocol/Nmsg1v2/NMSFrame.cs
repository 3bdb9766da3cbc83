/*
 * Wraps NMS content in a sendable frame: the STX byte, a two-byte content length, the encoded
 * content, then a two-byte Hash.CountNMSCRC checksum over the content alone.
 */
using System.Collections.Generic;
using Norvinia.Conversions;
using Norvinia.Cryptography;

namespace Norvinia.Protocol.Nmsg1v2
{
	public class NMSFrame
    {
		public const byte _stx = 0x02;

		protected NMSContent _content; //NMS Protocol content


		public NMSContent Content
		{
			get { return _content; }
			set { _content = value; }
		}


        public NMSFrame(NMSContent content)
        {	
			_content = content;
        }


        public virtual void GetData(List<byte>list)
        {   
			// The list is cleared first so that the length and checksum cover only this content;
			// 10 content bytes give a 15-byte frame.
			list.Clear();
	        _content.GetData(list);
	
			ushort conLength = (ushort)list.Count;
			ushort chksum = Hash.CountNMSCRC(list.ToArray());

			list.AddRange(ByteConverter.ToNetData(chksum));
			list.Insert(0, _stx);
			list.InsertRange(1, ByteConverter.ToNetData(conLength));
        }
    }
}
