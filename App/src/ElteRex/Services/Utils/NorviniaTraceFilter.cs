using System;
using System.Linq;
using System.Threading;
using Norvinia.Diagnostics;

using Serilog.Core;
using Serilog.Events;

using ya;

namespace ElteRex.Services.Utils;

/// <summary>
/// Decides per log line whether it is emitted and drives an optional level switch. All counters
/// except logLineRequestsTotal change under traceLock.
/// </summary>
public static class NorviniaTraceFilter
{
	private static bool enableDynamicTrace = false;                     // dyn trace
	private static DateTime startTime = DateTime.Now;                   // dyn trace
	private static DateTime lastFoundTime = DateTime.Now;               // dyn trace
	private static DateTime lastPassTime = DateTime.Now;                // dyn trace
	private static DateTime LastLogTime = DateTime.Now;                 // dyn trace
	private static int logLineRequestsTotal = 0;                        // dyn trace
	private static int logLinesPrintedTotal = 0;                        // dyn trace
	private static int logLinesFilteredTotal = 0;                       // dyn trace
	private static int logLinesPrintedPink = 0;                         // dyn trace
	private static int logLineRequestsChecked = 0;                      // dyn trace
	/// <summary>
	/// OneSecTick resets the Today, Hour, Interval and Minute counters. The Prev and Yesterday
	/// fields hold the last completed window.
	/// </summary>
	private static int logLineRequestsToday = 0;                        // dyn trace
	private static int logLineRequestsHour = 0;                         // dyn trace
	private static int logLineRequestsTotalInterval = 0;                // dyn trace
	private static int logLineRequestsMinute = 0;                       // dyn trace
	private static int logLineRequestsYesterday = 0;                    // dyn trace
	private static int logLineRequestsHourPrev = 0;                     // dyn trace
	private static int logLineRequestsTotalIntervalPrev = 0;            // dyn trace
	private static int logLineRequestsMinutePrev = 0;                   // dyn trace
	private static Timer? traceTimer = null;                            // dyn trace
	/// <summary>
	/// Starts true, so the first read before any checked line reports pass.
	/// </summary>
	private static bool lastPassState = true;                           // dyn trace

	public static bool LastPassState => lastPassState;                  // dyn trace

	/// <summary>
	/// Any running timer is stopped and disposed first, so only one timer ever drives the counters.
	/// A new timer ticks at once and then every second.
	/// </summary>
	public static void EnableDynamicTrace(bool enableDynamicTrace)      // dyn trace
	{                                                                   // dyn trace
		if (traceTimer != null)                                       // dyn trace
		{                                                               // dyn trace
			traceTimer.Change(Timeout.Infinite, Timeout.Infinite);      // dyn trace
			traceTimer.Dispose();                                       // dyn trace
			traceTimer = null;                                          // dyn trace
		}                                                               // dyn trace
		if (enableDynamicTrace)                                         // dyn trace
		{                                                               // dyn trace
			traceTimer = new Timer(OneSecTick, null,                    // dyn trace
				TimeSpan.Zero, TimeSpan.FromSeconds(1));                // dyn trace
		}                                                               // dyn trace
		// The flag is set before ApplyLevelSwitch so the switch sees the new state.
		NorviniaTraceFilter.enableDynamicTrace = enableDynamicTrace;       // dyn trace
		ApplyLevelSwitch();
	}                                                                   // dyn trace

	// Sink hook: registers a LoggingLevelSwitch the filter will drive. Dynamic filtering bumps
	// the level to Warning; restores normalLevel when the filter goes inactive.
	public static void SetLevelSwitch(LoggingLevelSwitch sw, LogEventLevel normalLevel)
	{
		levelSwitch = sw;
		normalLevel_ = normalLevel;
		ApplyLevelSwitch();
	}

	/// <summary>
	/// Warning while filtering is active, otherwise the normal level, which is Debug until
	/// SetLevelSwitch supplies one.
	/// </summary>
	private static void ApplyLevelSwitch()
	{
		if (levelSwitch is not null)
			levelSwitch.MinimumLevel = IsDynamicFilteringActive() ? LogEventLevel.Warning : normalLevel_;
	}

	/// <summary>
	/// startTime is set once at type load and never reassigned. After five minutes of process life,
	/// activity therefore depends only on the flag and on how long ago the last pink match was.
	/// </summary>
	public static bool IsDynamicFilteringActive()                       // dyn trace
	{                                                                   // dyn trace
		TimeSpan passTimeSpan = DateTime.Now.Subtract(startTime);       // dyn trace
		TimeSpan foundTimeSpan = DateTime.Now.Subtract(lastFoundTime);  // dyn trace
		return enableDynamicTrace                                    // dyn trace
			&& foundTimeSpan.TotalMinutes > 5                           // dyn trace
			&& passTimeSpan.TotalMinutes > 5;                           // dyn trace
	}
	private static bool traceFltr(                                      // dyn trace
		int logLineRequests,                                            // dyn trace
		int logLinesPrinted,                                            // dyn trace
		double deltaMs,                                                 // dyn trace
		DateTime dt,                                                    // dyn trace
		string typetext,                                                // dyn trace
		ref string traceCoroContent)                                    // dyn trace
	{                                                                   // dyn trace
		bool pass = true;                                               // dyn trace
		bool pink = false;                                              // dyn trace
		bool orange = false;                                            // dyn trace
		string reason = ya.yy.B();                                      // dyn trace

		// typetext must be non-empty; its first character is the severity.
		char sev = typetext[0];                                         // dyn trace

		const string strictPlus = "\"GET /api/test/pipe";

		TimeSpan passTimeSpan = DateTime.Now.Subtract(startTime);       // dyn trace
		TimeSpan foundTimeSpan = DateTime.Now.Subtract(lastFoundTime);  // dyn trace
		// Bumped before the early return, so it counts every call, including unchecked ones.
		logLineRequestsTotal++;                                         // dyn trace
		// With tracing off, the first 30 minutes still run the checks and counters but always pass
		// (see below). After that the call returns without touching anything else.
		if (!enableDynamicTrace && passTimeSpan.TotalMinutes > 30)      // dyn trace
			return true;                                                // dyn trace
																		// dyn trace
		lock (traceLock)                                                // dyn trace
		{                                                               // dyn trace
			logLineRequestsChecked++;                                   // dyn trace
			logLineRequestsToday++;                                     // dyn trace
			logLineRequestsHour++;                                      // dyn trace
			logLineRequestsTotalInterval++;                             // dyn trace
			logLineRequestsMinute++;                                    // dyn trace
			LastLogTime = DateTime.Now;                                 // dyn trace

			pass = false;                                               // dyn trace

			// A pink match anywhere in the content passes the line. It refreshes lastFoundTime,
			// which keeps every line passing for 180 s and keeps filtering inactive for five
			// minutes.
			for (int i = 0; i < pinkz.Length && !pink; i++)             // dyn trace
			{                                                           // dyn trace
				if (traceCoroContent.IndexOf(pinkz[i]) > -1)            // dyn trace
				{                                                       // dyn trace
					pink = true;                                        // dyn trace
					reason = yy.qa() + i.ToString();                  // dyn trace
					pass = true;                                        // dyn trace
					lastFoundTime = DateTime.Now;                       // dyn trace
					// Recomputed so the 180 s check below sees an elapsed time of about zero.
					foundTimeSpan = DateTime.Now.Subtract(lastFoundTime); // dyn trace
				}                                                       // dyn trace
			}                                                           // dyn trace
			if (pink)                                                   // dyn trace
				logLinesPrintedPink++;                                  // dyn trace

			// strictPlus counts only at the very start of the content, not anywhere in it.
			if (traceCoroContent.IndexOf(strictPlus) == 0)              // dyn trace
			{                                                           // dyn trace
				pass = true;                                            // dyn trace
				reason = yy.qb();           // strictPlus              // dyn trace
			}                                                           // dyn trace
			else if (passTimeSpan.TotalSeconds < 60.0)                  // dyn trace
			{                                                           // dyn trace
				reason = yy.qC();                                   // dyn trace
				pass = true;                                            // dyn trace
			}                                                           // dyn trace
			else if (foundTimeSpan.TotalSeconds < 180.0)                // dyn trace
			{                                                           // dyn trace
				reason = yy.qc();                                       // dyn trace
				pass = true;                                            // dyn trace
			}                                                           // dyn trace
			else                                                        // dyn trace
			{                                                           // dyn trace
				switch (sev)                                            // dyn trace
				{                                                       // dyn trace
					case 'A':   // application must see
					case 'W':
					case 'E':
					case 'F':
						reason = yy.qD();          // 'A' 'W' 'E' 'F'  // dyn trace
						pass = true;                                    // dyn trace
						break;                                          // dyn trace
					default:
						// After 16 minutes at least one quarter-hour boundary has passed, so the
						// previous interval count is real. A quiet previous interval (under 100)
						// and current interval (under 2000) pass all lines.
						if (passTimeSpan.TotalMinutes > 16 && logLineRequestsTotalIntervalPrev < 100 && logLineRequestsTotalInterval < 2000)
						{                                               // dyn trace
							reason = yy.qd();    // low traffic     // dyn trace
							pass = true;                                // dyn trace
						}                                               // dyn trace
						else if (!pass)                                 // dyn trace
						{                                               // dyn trace
							// A match against any sacri entry passes the line even when it is not
							// low traffic.
							for (int i = 0; i < sacri.Length && !orange; i++) // dyn trace
							{                                           // dyn trace
								if (traceCoroContent.IndexOf(sacri[i]) > -1) // dyn trace
									orange = true;                      // dyn trace
							}                                           // dyn trace
							if (orange)                                 // dyn trace
							{                                           // dyn trace
								reason = yy.qE();    // sacrificial // dyn trace
								pass = true;                            // dyn trace
							}                                           // dyn trace
						}                                               // dyn trace
						break;                                          // dyn trace
				}                                                       // dyn trace
			}                                                           // dyn trace
																		// dyn trace
			if (!pass)                                                  // dyn trace
				reason = yy.qe();              // no      // dyn trace
			else if (reason.Length == 0)                                // dyn trace
				reason = yy.qF();              // unknown  // dyn trace
																		// dyn trace
			if (pass)                                                   // dyn trace
			{                                                           // dyn trace
				logLinesPrintedTotal++;                                 // dyn trace
				lastPassTime = DateTime.Now;                            // dyn trace
			}                                                           // dyn trace
			else                                                        // dyn trace
			{                                                           // dyn trace
				logLinesFilteredTotal++;                                // dyn trace
				// Stats print on every 1000th filtered line, e.g. at 1000, 2000, and so on.
				if (logLinesFilteredTotal % 1000 == 0)                  // dyn trace
					printStats();                                       // dyn trace
			}                                                           // dyn trace

			// With tracing off, reasons and counters are still kept, but the line always passes.
			if (!enableDynamicTrace)                                    // dyn trace
				pass = true;                                            // dyn trace
				                                                        // dyn trace
			lastPassState = pass;                                       // dyn trace
		}                                                               // dyn trace

		return pass;                                                    // dyn trace
	}                                                                   // dyn trace
	private static void printStats()                                    // dyn trace
	{                                                                   // dyn trace
		TimeSpan foundTimeSpan = DateTime.Now.Subtract(lastFoundTime);  // dyn trace
		Trace.Msg(ya.yy.B(), ya.yy.qf()                               // dyn trace
			+ logLineRequestsTotal.ToString() + ya.yy.qG() + logLinesPrintedTotal.ToString() +
			   ya.yy.qg() + logLinesFilteredTotal.ToString() + ya.yy.qH() + logLineRequestsHourPrev.ToString()
			+ ya.yy.qh() +
				logLineRequestsTotalIntervalPrev.ToString() + ya.yy.qI() + logLineRequestsHour.ToString() +
				ya.yy.qi() + logLineRequestsTotalInterval.ToString() + "     " +
				foundTimeSpan.TotalMinutes.ToString(ya.yy.qj())
			+ ya.yy.qK() + logLinesPrintedPink.ToString()
		);
	}                                                                   // dyn trace
	public static bool Filter(                                          // dyn trace
		int logLineRequests,
		int logLinesPrinted,
		double deltaMs,
		DateTime dt,
		string typetext,
		ref string traceCoreContent)
		=> traceFltr(logLineRequests, logLinesPrinted, deltaMs, dt, typetext, ref traceCoreContent);
	/// <summary>
	/// Rollovers happen only on a tick that lands in second 0. A minute whose ticks skip that
	/// second keeps counting into the next window.
	/// </summary>
	private static void OneSecTick(object? state)                       // dyn trace
	{                                                                   // dyn trace
		DateTime now = DateTime.Now;                                    // dyn trace
		lock (traceLock)                                                // dyn trace
		{                                                               // dyn trace
			TimeSpan passTimeSpan = now.Subtract(startTime);            // dyn trace
																		// dyn trace
			if (now.Second == 0)                                        // dyn trace
			{                                                           // dyn trace
				logLineRequestsMinutePrev = logLineRequestsMinute;      // dyn trace
				logLineRequestsMinute = 0;                              // dyn trace
				// During the first 15 minutes, stats print every even minute, but only while
				// tracing is on.
				if (passTimeSpan.TotalMinutes < 15 &&                   // dyn trace
					now.Minute % 2 == 0 && enableDynamicTrace)          // dyn trace
				{                                                       // dyn trace
					printStats();                                       // dyn trace
				}                                                       // dyn trace
				// Quarter-hour windows feed the low-traffic check in traceFltr.
				if (now.Minute == 0 || now.Minute == 15 || now.Minute == 30 || now.Minute == 45) // dyn trace
				{                                                           // dyn trace
					logLineRequestsTotalIntervalPrev = logLineRequestsTotalInterval; // dyn trace
					logLineRequestsTotalInterval = 0;                   // dyn trace
					printStats();                                       // dyn trace
				}                                                       // dyn trace
				if (now.Minute == 0)                                    // dyn trace
				{                                                       // dyn trace
					logLineRequestsHourPrev = logLineRequestsHour;      // dyn trace
					logLineRequestsHour = 0;                            // dyn trace
					// The day rollover is nested in the hour rollover, so it fires only at local
					// midnight.
					if (now.Hour == 0)                                  // dyn trace
					{                                                   // dyn trace
						logLineRequestsYesterday = logLineRequestsToday; // dyn trace
						logLineRequestsToday = 0;                       // dyn trace
					}                                                   // dyn trace
				}                                                       // dyn trace
			}                                                           // dyn trace
		}                                                               // dyn trace
		// Runs every second outside the lock, so the switch moves to Warning once the five-minute
		// windows age out, even with no new log lines.
		ApplyLevelSwitch();                                             // refresh threshold as windows age
	}                                                                   // dyn trace

	// fields
	private static readonly object traceLock = new();                   // dyn trace

	// Level-switch backing (see SetLevelSwitch / ApplyLevelSwitch).
	private static LoggingLevelSwitch? levelSwitch;
	/// <summary>
	/// Used until SetLevelSwitch provides the configured level.
	/// </summary>
	private static LogEventLevel normalLevel_ = LogEventLevel.Debug;

	// important messages, always passed
	private static string[] pinkz =
		ya.yy.qk()
			.Split(',')
			.Select(a => ya.yy.K() + a)
			.ToArray();

	// which sources are considered sacrificial
	private static string[] sacri =
		ya.yy.qL()
			.Split(',')
			.ToArray();
} // class NorviniaTraceFilter
