using System;
using Norvinia.Conversions;

namespace Norvinia.Protocol.Nmsg1v2
{
	/// <summary>
	/// address used by the NMS protocol
	/// Features the unit address and the subunit address.
	/// </summary>
	public class NMSAddress
	{
		private const char cSubunitSeparator = '.';
		/// <summary>
		/// Both parts share 16 bits: the subunit sits in bits 12-15 and the station in bits 0-11.
		/// Example: station 5 with subunit 1 is 0x1005.
		/// </summary>
		private ushort _address;

		/// <summary>
		/// The Station unit adress
		/// </summary>
		public ushort Unit
		{
			get
			{
				return (ushort)(_address & 0x0fff); /*lower 12bits*/
			}
		}


		/// <summary>
		/// the Subunit address
		/// </summary>
		public byte SubUnit
		{
			get
			{
				return (byte)(_address >> 12); /*higher 4bits*/
			}
		}

		/// <summary>
		/// This ORs into the top bits without clearing them, so callers must mask _address to 12
		/// bits first.
		/// </summary>
		private void setSub(byte subunit)
		{
			_address |= (ushort)((subunit & 0x0f) << 12);
		}

		public ushort GetSubunit()
		{
			ushort split = (ushort)((_address & 0xf000) >> 12);
			return split;
		}

		public ushort GetStationAddress()
		{
			ushort split = (ushort)(_address & 0x0fff);
			return split;
		}

		/// <summary>
		/// creates NMS address from 2 address sections, unit and subunit
		/// masks the station address to the 12bits needed by the protocol
		/// </summary>
		/// <param name="address">station address (only 12 bits upper discarded)</param>
		/// <param name="subunit">subunit address</param>
		public NMSAddress(ushort address, byte subunit)
		{
			_address = (ushort)(address & 0x0fff);
			setSub(subunit);
		}

		/// <summary>
		/// creates NMS address object from station address (only), 
		/// subunit address will be 0
		/// </summary>
		/// <param name="address">station address</param>
		public NMSAddress(ushort address)
		{
			// The full 16-bit value is kept, so bits 12-15 of the argument read back as the
			// subunit.
			_address = address;
		}

		/// <summary>
		/// Creates NMSAddress address from string, that stores a dot seperated subunitaddress in decimal.
		/// </summary>
		/// <param name="strDecimalAddr"></param>
		public NMSAddress(string strDecimalAddr)
		{
			ushort subunit = 0;
			// Accepted forms, case-insensitive: "12", "12.1", ".1" (station 0), "ru" or "cu"
			// alone, and "local" for station 0. A "cu" suffix means subunit 1 and "ru" means
			// subunit 0, so "12.cu" parses as 12.1.
			string str = strDecimalAddr.Trim().ToLower();
			// SPECIAL CASES:

			// "RU"  -> "0.ru"
			// "CU" -> "0.cu"

			if (str == "ru")
			{
				// remove ru / cu  and add 0
				str = "0.ru";
			}
			else if (str == "cu")
			{
				str = "0.cu";
			}

			// "local" is replaced anywhere in the string, so "local.cu" becomes "0.1".
			str = str.Replace("local", "0");

			// cu= 1
			// ru = 0
			str = str.Replace(".cu", ".1");
			str = str.Replace(".ru", ".0");

			int pos = str.IndexOf('.');
			if (pos == 0)
			{
				str = "0" + str;
				pos = 1;
			}
			if (pos >= 0)
			{
				// got subunit address stored
				_address = (ushort)(TypeConverter.FlexParseInt(str.Substring(0, pos))); 
				subunit = (ushort)(TypeConverter.FlexParseInt(str.Substring(pos + 1))); 
				// The mask must come before setSub, which only ORs the subunit bits in.
				_address &= 0x0fff;
				setSub((byte)subunit);
			}
			else
			{
				// With no separator there is no masking, as in the ushort constructor, so a value
				// above 4095 leaves bits in the subunit field.
				_address = (ushort)(TypeConverter.FlexParseInt(str));
			}
		}

		public string ToSubUnitString()
	    {
            return GetStationAddress().ToString() + cSubunitSeparator + GetSubunit().ToString();
	    }

		public override string ToString()
		{
			// Subunit 0 prints as the bare station number, so 12.0 shows as "12".
			if (GetSubunit() == 0)
			{
				return GetStationAddress().ToString();
			}
			else
			{
				return ToSubUnitString();
			}
		}

		public bool Equals(NMSAddress other)
		{
			if (other._address == _address)
			{
				return true;
			}
			else
			{
				return false;
			}

		}

		public static implicit operator NMSAddress(ushort add)
		{
			return new NMSAddress(add);
		}
		/// <summary>
		/// Yields the raw packed value, subunit bits included.
		/// </summary>
		public static implicit operator ushort(NMSAddress add)
		{
			return add._address;
		}
		public static implicit operator NMSAddress(string strAddr)
		{
			return new NMSAddress(strAddr);
		}


	}
}
