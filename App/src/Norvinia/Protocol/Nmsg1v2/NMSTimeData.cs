/*
 * Times a request. The constructor stamps the start and every event, AckOKTime, AckSentTime and
 * End restamp their event, and each getter returns the whole milliseconds from start to event as
 * text.
 */
using System;

namespace Norvinia.Protocol.Nmsg1v2
{
	public class NMSTimeData
	{
		DateTime _reqStart ;
		DateTime _reqEndTime;
		DateTime _ackOKTime;
		DateTime _ackSentTime;

		public NMSTimeData()
		{
			_ackSentTime = _ackOKTime = _reqEndTime = _reqStart = DateTime.Now;
		}
		public void AckOKTime() { _ackOKTime = DateTime.Now; }
		public void AckSentTime() { _ackSentTime = DateTime.Now; }
		public void End() { _reqEndTime = DateTime.Now; }

		private string GetTimeDiff(DateTime before, DateTime after)
		{
			TimeSpan ts = after-before;
			// An event never stamped again equals the start, so its zero span yields an empty
			// string rather than "0".
			if (ts.TotalMilliseconds > 0)
			{
				return ((int)ts.TotalMilliseconds).ToString();
			}
			else
			{
				return string.Empty;
			}
		}
		public string GetRequestTime()
		{
			return GetTimeDiff(_reqStart, _reqEndTime);
		}
		public string GetAckOkTime()
		{
			return GetTimeDiff(_reqStart, _ackOKTime);
		}
		public string GetAckSentTime()
		{
			return GetTimeDiff(_reqStart, _ackSentTime);
		}
	}
}
