/*
 * Raises Elapsed repeatedly from a background thread, once per interval measured from a reference
 * time. Enabling starts a new thread each time. Disabling signals an exit event and clears
 * _timerThread, and a thread stops firing and leaves its loop once it is no longer the current
 * _timerThread. SetInterval, ResetTiming and SetEnabled share _lock, while the thread reads
 * _interval, _enabled and _comparisonTime without it. Tracing goes through CommonTimerTrace only
 * when TraceEnable is set.
 */
using System;
using System.ComponentModel;

// Let's start in its own namespace
namespace Norvinia.DateAndTime
{

    // Delegate for timer tick(s)
    public delegate void ElapsedEventHandler(object sender, ElapsedEventArgs e);

    /// <summary>
    /// This is a simple time class that supports
    /// setting the interval and enabling and disabling
    /// the system to be stopped and started easily.
    /// </summary>
    public class Timer : System.ComponentModel.Component
    {
        /// <summary>
        /// Shared by all instances; each constructor increments it before building the trace
        /// prefix, which reads its value at that moment.
        /// </summary>
        private static int _uniqueTimerId = 0;

        private int _interval = 1000;
        private bool _enabled = false;
        private bool _traceEnabled = false;

        public bool TraceEnable
        {
            get { return _traceEnabled; }
            set { _traceEnabled = value; }
        }
        private object _lock = new object();

        protected System.Threading.Thread _timerThread;
        protected System.Threading.AutoResetEvent threadIsDead = new System.Threading.AutoResetEvent(false);
        protected System.Threading.AutoResetEvent threadShouldExit = new System.Threading.AutoResetEvent(false);

        /* Event handler(s)  */
        public event ElapsedEventHandler Elapsed;
        
        string stdTraceStart = "";
        
        private void MakeNewStdTraceStart()
        {
            // Rebuilt whenever the interval is set, so traced lines show the current interval.
            stdTraceStart = "Norvinia.DateTime.Timer["+_uniqueTimerId.ToString()+"][i="+_interval.ToString()+"] : ";
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public Timer() {
            _uniqueTimerId++;
            MakeNewStdTraceStart();
        }

        /// <summary>
        /// Constructor with initial time interval
        /// </summary>
        public Timer(int delayMs) {
            _uniqueTimerId++;
            MakeNewStdTraceStart();
            SetInterval(delayMs);
        }

        /// <summary>
        /// The Enabled property for starting and stopping this object
        /// </summary>
        public bool Enabled 
        {
            get { return _enabled;}
            set { SetEnabled(value);}
        }

    
        /// <summary>
        /// The Interval property to set the tiem between ticks
        /// </summary>
        public int Interval  
        {
            get { return _interval;}
            set { SetInterval(value);}
        }

        /// <summary> 
        /// To indicate the time has elapsed
        /// </summary>
        protected virtual void OnTimerElapsed(ElapsedEventArgs e) 
        {
            // Runs on the timer thread, so handlers execute there rather than on the thread that
            // enabled the timer.
            if (Elapsed != null) Elapsed(this, e);
        }


        /// <summary>
        /// Shorthand for trace dump
        /// </summary>
        protected void CommonTimerTrace(string s)
        {
            if (_traceEnabled) {
                Norvinia.Diagnostics.Trace.Debug(stdTraceStart + s);
            }
        }
        private DateTime _comparisonTime = DateTime.Now;
        
        /// <summary>
        /// Set the interval, in ms, to repeat
        /// </summary>
        protected void SetInterval(int interval) 
        {
            lock (_lock) {
                if (_enabled) {
                    CommonTimerTrace("SetInterval( " + interval.ToString() + ") Running (WARNING)");
                }
                else if (interval != _interval) {
                    CommonTimerTrace("SetInterval( " + interval.ToString() + ") OK - New interval");
                }
                // The new value is stored even while running; the thread uses it from its next
                // wait onward.
                _interval = interval;
                MakeNewStdTraceStart();
            }
        }

        public void ResetTiming()
        {
            lock (_lock) {
                CommonTimerTrace("ResetTiming( ) at " + DateTime.Now.Subtract(_comparisonTime).TotalMilliseconds.ToString("F0"));
                // Restarts the interval count, so ticks are measured from this moment rather than
                // from when the thread last woke.
                _comparisonTime = DateTime.Now;
            }
        }

        protected void TimerThread()
        {
            CommonTimerTrace("TimerThread() starts");
            do {

                // Returns early when threadShouldExit is set. For example, with an interval of
                // 1000, ResetTiming is called 300 ms into the wait. On waking only 700 ms have
                // passed, so nothing fires. The next wait ends about 1700 ms after the reset, and
                // the tick fires then.
                threadShouldExit.WaitOne(_interval, false);

                DateTime dt = DateTime.Now;
                
                TimeSpan elapsedTs = dt.Subtract(_comparisonTime);
                // The identity check stops a thread that was disabled, or replaced by a newer one,
                // from raising a late tick.
                if (elapsedTs.TotalMilliseconds >= _interval && _timerThread == System.Threading.Thread.CurrentThread) {
                    CommonTimerTrace("TimerThread() event TRIGGERED");
                    _comparisonTime = dt;
                    ElapsedEventArgs args = new ElapsedEventArgs();
                    OnTimerElapsed(args);
                }

            } while (_enabled && _timerThread == System.Threading.Thread.CurrentThread);

            CommonTimerTrace("TimerThread() exits at " + DateTime.Now.Subtract(_comparisonTime).TotalMilliseconds.ToString("F0"));
            // Signalled as the thread's last step, after it has left its loop.
            threadIsDead.Set();
        }

    
        /// <summary>
        /// Set the enabled state of the Timer  
        /// </summary>
        protected void SetEnabled(bool enable) 
        {
            lock (_lock) {
                if (_enabled != enable) {
                    _enabled = enable;

                    if (_enabled) {
                        CommonTimerTrace("SetEnabled() Enabled");
                        // Clearing both events keeps an old exit signal from waking the new thread
                        // at once. ResetTiming makes the first tick come one interval after
                        // enabling.
                        threadIsDead.Reset();
                        threadShouldExit.Reset();
                        this.ResetTiming();
                        // New timer thread every time
                        _timerThread = new System.Threading.Thread(new System.Threading.ThreadStart(TimerThread));
                        // Background, so a running timer does not keep the process from ending.
                        _timerThread.IsBackground = true;
                        _timerThread.Start();
                    }
                    else {
                        CommonTimerTrace("SetEnabled() Disable. Mark Thread to die..");
                        threadShouldExit.Set();
                        // Clearing the reference makes the old thread fail its identity checks, so
                        // it raises no tick after waking and leaves its loop.
                        _timerThread = null;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                // Only explicit disposal disables the timer, which signals the thread to exit.
                SetEnabled(false);
            }
            base.Dispose(disposing);
        }
    }
}
