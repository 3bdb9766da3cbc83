/*
 * Runs one background thread in one of two modes. In loop mode, a work function is called once and
 * runs its own loop; in sweep mode, a sweep function is called repeatedly until it returns true or
 * Stop clears _continue_running. _enabled gates the work: Pause and Disable clear it, while
 * Continue and Enable set it, and both only act while a thread exists. _isIdle and _readyEvent let
 * WaitIdle wait for a sweep pass to end. FinalActions marks the object stopped, clears the thread
 * reference and signals the event when the thread exits.
 */
using System;

namespace Norvinia.Protocol
{
   public class WorkProcessingThread
   {
      protected System.Threading.Thread _th = null;
      protected bool _enabled = false;
      /// <summary>
      /// Cleared by Stop, or when the sweep function returns true. Both modes check it to decide
      /// whether to keep going.
      /// </summary>
      protected bool _continue_running = false;
      protected bool _stopped = false;            // Proces byl zastaven (skutečná aktivita ustala)
      protected bool _going_down = false;

      protected bool _isIdle = true;
      protected int _index = 0;
      protected System.DateTime _dtLastAlive = System.DateTime.MinValue;
      protected int _jobsExecuted = 0;

      protected string _threadLocalStorageName = "";

      protected string _name = "";
      public WorkProcessingThread(string name)
      {
         _name = name;
      }


      // Definice funkce svého (externí) loopu 
      public delegate void ThreadWorkLoopFunction(WorkProcessingThread worker);
      protected ThreadWorkLoopFunction _workLoopFunction = null;

      public delegate bool ThreadWorkSweepFunction(WorkProcessingThread worker, out bool executedJob);
      protected ThreadWorkSweepFunction _workSweepFunction = null;

      /// <summary>
      /// Nastartování vlastního threadu s LOOP módem dané interní funkce s daným názvem
      /// </summary>
      /// <param name="index">Index protokolu pro logování</param>
      /// <param name="twf">LOOP funkce protokolu</param>
      /// <param name="enabled">Stav protokolu po startu </param>
      /// <param name="name">Název media pro logování</param>
      public void StartLoop(int index, ThreadWorkLoopFunction twf, bool enabled, string name = "")
      {
         // A start is ignored while a thread exists. A new start is possible only after Stop or
         // FinalActions has cleared _th.
         if (_th == null)
         {
            if (!string.IsNullOrEmpty(name)) _name = name;
            _workLoopFunction = twf;
            _workSweepFunction = null;
            _index = index;
            Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread::StartLoop() Thread " + index + " : Starting LOOP processing thread.");
            _th = new System.Threading.Thread(this._internalLoopProcessing);
            _th.IsBackground = true;
            _enabled = enabled;
            _stopped = false;
            _going_down = false;
            _continue_running = true;
            _isIdle = true;
            // A new unsignalled event is created for each start, so no signal from an earlier run
            // can satisfy a WaitIdle call.
            _readyEvent = new System.Threading.AutoResetEvent(false);
            _th.Start();
         }
      }

      public void StartSweep(int index, ThreadWorkSweepFunction twf, bool enabled, string name = "")
      {
         if (_th == null)
         {
            if (!string.IsNullOrEmpty(name)) _name = name;
            _workLoopFunction = null;
            _workSweepFunction = twf;
            _index = index;
            Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread::StartSweep() Starting SWEEP processing thread ");
            _th = new System.Threading.Thread(this._internalSweepProcessing);
            _th.IsBackground = true;
            _enabled = enabled;
            _stopped = false;
            _going_down = false;
            _continue_running = true;
            _isIdle = true;
            _readyEvent = new System.Threading.AutoResetEvent(false);
            _th.Start();
         }
      }

      /// <summary>
      /// Ukončení stávajícího Thread - jednom docházi k jeho ukončení
      /// </summary>
      public void Stop()
      {
         // Returns at once if a stop is already in progress or the thread has finished, so
         // repeated calls are harmless.
         if (_going_down || _stopped) return;
         _going_down = true;
         _continue_running = false;

         Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread::Stop() Thread " + GetThreadIndex() + " : Stopping work processing thread - wait for FULL STOP event ...");
         // WaitIdle clears _enabled and waits up to 20 ms for the current sweep pass to end. Its
         // result is ignored because the join below waits for the thread anyway.
         WaitIdle(20);

         System.Threading.Thread th = _th;
         if (th != null)
         {
            Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread::Stop() Thread " + GetThreadIndex() + " : Joining thread current:" + System.Threading.Thread.CurrentThread.ManagedThreadId + " worker:" + th.ManagedThreadId + ".");
            // Joining the current thread would block forever, so when Stop is called from inside
            // the work function, the join is skipped.
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != th.ManagedThreadId)
            {
               th.Join();
            }
            else
            {
               Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread::Stop() Thread " + GetThreadIndex() + " : Returning current:" + System.Threading.Thread.CurrentThread.ManagedThreadId + " worker:" + th.ManagedThreadId + " without.");
            }
         }
         _th = null;
         _enabled = true;
      }


      /// <summary>
      /// Vyčkání na událost IDLE
      /// </summary>
      public bool WaitIdle(int timeoutMs)
      {
         // With no thread running, the object counts as idle. Otherwise the worker is paused
         // first, so no new pass starts while waiting.
         if (_th == null) return true;
         Pause();
         if (_isIdle)
         {
            return true;
         }
         else
         {
            // Returns false if no pass ended within timeoutMs. AutoResetEvent releases only one
            // waiter per Set.
            bool b = _readyEvent.WaitOne(timeoutMs, false);
            return b;
         }
      }

      public bool IsEnabled() { return _enabled; }
      public int GetThreadIndex() { return _index; }
      public System.Threading.Thread GetThread() { return _th; }

      public int IncExecutedJobs() { return ++_jobsExecuted; }
      public int GetJobsExecuted() { return _jobsExecuted; }

      protected System.Threading.AutoResetEvent _readyEvent = null;

      /// <summary>
      /// Pozastavení Thread od zpracovaní práce
      /// </summary>
      public void Disable()
      {
         Pause();
      }

      /// <summary>
      /// Pozastavení Thread od zpracovaní práce
      /// </summary>
      public void Pause()
      {
         if (_th != null)
         {
            _enabled = false;
         }
      }

      /// <summary>
      /// Povolení Thread k zpracovaní práce
      /// </summary>
      public void Enable()
      {
         Continue();
      }

      /// <summary>
      /// Povolení Thread k zpracovaní práce
      /// </summary>
      public void Continue()
      {
         if (_th != null)
         {
            _enabled = true;
         }
      }

      protected void _internalLoopProcessing()
      {
         Norvinia.Diagnostics.Trace.SetCtx(_name);
         while (!_enabled && _continue_running) System.Threading.Thread.Sleep(5);
         if ((_workLoopFunction != null) && _enabled)
         {
            _isIdle = false;
            _readyEvent.Reset();
            // The loop function is called exactly once, and the thread ends through FinalActions
            // when it returns.
            _workLoopFunction(this);
            _isIdle = true;
         }
         else
         {
            _isIdle = true;
            System.Threading.Thread.Sleep(5);
         }

         FinalActions();
      }

      protected void _internalSweepProcessing()
      {
         bool job_executed = false;
         bool last_enabled = _enabled;
         int jobs_executed = 0;
         System.DateTime dtNow = System.DateTime.Now;
         Norvinia.Diagnostics.Trace.SetCtx(_name);

         Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread:: Thread " + _index + " : Starting SWEEP process loop - executing job features ..");
         do
         {
            job_executed = false;
            dtNow = System.DateTime.Now;
            // Heartbeat trace at most once every 2000 ms. Because _dtLastAlive starts at
            // DateTime.MinValue, the first pass always logs.
            if (dtNow.Subtract(_dtLastAlive).TotalMilliseconds > 2000)
            {
               Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread:: Thread " + _index + " : is still running, jobs executed " + jobs_executed + ".");
               _dtLastAlive = dtNow;
            }

            if (_enabled != last_enabled) // Log pozastavení, povolení
            {
               Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread:: Thread " + _index + " : change job_enabled to " + _enabled);
               last_enabled = _enabled;
            }

            if (_enabled)
            {
               if (_workSweepFunction != null)
               {
                  _isIdle = false;
                  _readyEvent.Reset();

                  // A true return ends the sweep loop after this pass. executedJob only feeds the
                  // local job count used in the heartbeat trace.
                  bool bStopAll = _workSweepFunction(this, out job_executed);
                  if (bStopAll)
                  {
                     _continue_running = false;
                  }

                  if (job_executed)
                  {
                     ++jobs_executed;
                  }
               }
            }
            else
            {
               _isIdle = true;
               System.Threading.Thread.Sleep(5);
            }
            // After each busy pass, the thread is marked idle and one WaitIdle caller is woken.
            if (!_isIdle)
            {
               _isIdle = true;
               _readyEvent.Set();
            }
         }
         while (_continue_running);
         Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread:: Thread " + _index + " : Ending job sweep event loop due to finished job, or CONTINUE_RUNNING = false.");
         FinalActions();
      }


      protected void FinalActions()
      {
         _going_down = true;
         // Disable runs before _th is cleared because Pause changes _enabled only while _th is
         // non-null.
         Disable();
         _isIdle = true;
         _th = null;
         // Signals the event so a WaitIdle caller blocked at shutdown is released.
         _readyEvent.Set();   // Nastaví událost k čekání na vlákno odpovědi
         _stopped = true;
         Norvinia.Diagnostics.Trace.Debug("WorkProcessingThread:: Thread " + _index + " : Thread is FINISHED.");
      }

      public bool IsStopped() { return _stopped; }
   }
}
