/*
 * Splits a receive buffer into NMS frames. HandleIncomingData tries STX bytes as frame starts, and
 * CheckPacket checks the length and checksum, parses the content into the caller's list and cuts
 * the consumed bytes. The scan then restarts on the rest, and bytes that do not yet form a whole
 * frame stay for the next call.
 */
using System;
using System.Collections.Generic;
using Norvinia.Conversions;
using Norvinia.Data.Nms1;
using Norvinia.Cryptography;
using Norvinia.Diagnostics;

namespace Norvinia.Protocol.Nmsg1v2
{
	public static class NMSFrameUtil
	{
		static bool FindSTX(byte input)
		{
		    return input == NMSFrame._stx;
		}
        /// <summary>
        /// Every byte equal to STX is listed, including ones inside content or a checksum, so each
        /// position is only a candidate.
        /// </summary>
        private static List<int> GetStxPositions(List<byte> data)
        {
            bool found = false;	
		    int searchDataPos = 0;
            var result = new List<int>();

		    do{
			    int c = data.FindIndex(searchDataPos, FindSTX);

			    found = c>=0;
			    if (found)
			    {
				    //1 packet begining found
				    result.Add(c);
				    searchDataPos = c+1;
			    }
		    }	while (found==true);

            return result;
        }

        public static void HandleIncomingData(List<byte> inData, List<NMSContent> content, string connTraceName)
        {
		    List <int > indexList = GetStxPositions(inData);
		    if (indexList.Count >0)
		    {
			    // start and HAS found packets:	
			    foreach(int index in indexList)
			    {
					bool same = CheckPacket (index, inData, content, connTraceName);
					// CheckPacket removed bytes from the front, so the remaining positions are
					// stale; the scan restarts on the shortened buffer.
					if (same)
					{
						HandleIncomingData(inData, content, connTraceName);
						break;
					}
			    }
			    
		    }else
		    {
			    //no STX for our protoco found
			    inData.Clear();
		    }
        }



		public static bool CheckPacket(int index, List<byte> data, List<NMSContent> frameList, string connTraceName)
		{	
			bool packetFound = false;

			if (index + 5 < data.Count)
			{
				ushort length = ByteConverter.FromNetData(data.GetRange(index + 1, 2).ToArray());
				// The length counts content only; STX, the two length bytes and the two checksum
				// bytes add 5. With STX at 3 and length 10, the content is bytes 6 to 15, the
				// checksum is bytes 16 and 17, and 18 bytes are removed.
				int dataSize = length + 5;

				if (length <= 256 && length > 5 && index + dataSize <= data.Count)
				{
					ushort cksum = ByteConverter.FromNetData(data.GetRange(index + dataSize - 2, 2).ToArray());
					ushort cksum2 = Hash.CountNMSCRC(data.GetRange(index + 3, length).ToArray());

					if (cksum == cksum2)
					{
						//frame ok
						//add checked data to response
						NMSContent frame = null;
						try
						{
							frame = new NMSContent(data.GetRange(index + 3, length));
						}
						catch (Exception ex)
						{
							Trace.Warn("[ProtNms.]NmsFrameUtil.Chk malformed frame content (" + ex.Message + ") at " + connTraceName);
						}
						// A frame whose content fails to parse is logged and dropped, but its
						// bytes are still removed so the scan moves past it.
						if (frame != null)
						{
							frameList.Add(frame);
						}
						//clear checked data from inData
						int dataToRemove = index + dataSize;

						// Removal starts at 0, so any bytes before the STX are discarded together
						// with the frame.
						data.RemoveRange(0, dataToRemove);
						packetFound = true;
					}
					else
					{
						Trace.Warn("[ProtNms.]NmsFrameUtil.Chk CRC fail. NorviniaNMS prot failure or wrong protocol(?) at "+connTraceName);
					}
				}
			}
			return packetFound;
		}

		
		///////////////////////// debug
		public static void PrintOut(NMSContent c)
		{
			Console.WriteLine(toString(c));
		}
		public static string toString(NMSContent c)
		{
			return toString(c.RoutingData)+" "+c.Command.ToString();
		}		
		public static void PrintOut(NMSCommand command)
		{
			Console.Write(command.ToString());
		}
		public static void PrintOut(NMSRoutingData route)
		{
			Console.Write(toString(route));
		}
		/// <summary>
		/// Gives for example "5.0 &gt; 12.1 # 1A": source and destination, each with its subunit,
		/// then the request ID in hex.
		/// </summary>
		public static string toString(NMSRoutingData route)
		{
			return route.Source.ToSubUnitString() + " > " + route.Destination.ToSubUnitString() + " # " + route.RequestID.ToString("X2");
		}
	}


}
