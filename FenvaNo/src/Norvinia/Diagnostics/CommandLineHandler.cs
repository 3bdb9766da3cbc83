/*
 * Starts external processes in several styles and tracks one run at a time through shared fields.
 * ExecuteCommandWithOutput, ExecuteLongRunningCommand and SynchSysCmd block until the child ends
 * or a timeout passes. SynchSysCmdResp waits up to ten seconds while event handlers collect stdout
 * lines into a buffer or pass them to the output handler. RunWithParams, and Run, which splits a
 * command line for it, start the child asynchronously and keep it in the process field. They
 * forward its stdout and stderr lines to the registered handlers and let _onProcessExited clear
 * the pending flag. IsRunning, WaitIfRunning and GetRunTime read that shared state, and the stdin
 * writers and Kill use the process field, so they only make sense after a start.
 */
using System;
using System.Diagnostics;
using System.IO;



namespace Norvinia.Diagnostics
{
    public class ExecuteExt
    {
        /// <summary>
        /// running is true for each output line and false for the single end-of-run call, which
        /// carries string.Empty or BlankOutput() as its text.
        /// </summary>
        public delegate void ProcessOutputHandler(bool running, string s);

        /// <summary>
        /// When set, stdout lines go here instead of into _respStringBuffer in SynchSysCmdResp; in
        /// RunWithParams they are traced and also passed here, and both paths send a final call
        /// with running false.
        /// </summary>
        private ProcessOutputHandler sOutHandler;     
        private ProcessOutputHandler sErrHandler;

        /// <summary>
        /// Both stamps come from DateTime.Now, which is local time, and GetRunTime subtracts them;
        /// equal stamps mark a run that has not yet ended.
        /// </summary>
        private System.DateTime _processStartTimeUTC;
        private System.DateTime _processExitTimeUTC;

        /// <summary>
        /// -1 means no tracked process; start methods set it from the started child and most paths
        /// put it back to -1 once the child has been waited on or failed to start.
        /// </summary>
        private int processId = -1;
        public int ProcessId
        {
            get { return processId; }
        }

        /// <summary>
        /// Only RunWithParams assigns this field; WriteToStdIn, WriteLineToStdIn,
        /// GetStdInStreamWriter, Kill and _onProcessExited all work on it.
        /// </summary>
        private System.Diagnostics.Process process;
        /// <summary>
        /// True from just before RunWithParams starts a child until its Exited handler runs or the
        /// start fails; while true, a second RunWithParams call returns false without starting
        /// anything.
        /// </summary>
        private bool syncProcessPending;

        private string _respStringBuffer;
        /// <summary>
        /// True while a SynchSysCmdResp child has started and its Exited event has not yet run.
        /// </summary>
        private bool sysCmdRunning;

        /// <summary>
        /// Puts every tracking field into the idle state: nothing pending, empty buffer,
        /// zero-length run time and no process id.
        /// </summary>
        protected void Init()
        {
            syncProcessPending = false;
            _processExitTimeUTC = System.DateTime.Now;
            _processStartTimeUTC = _processExitTimeUTC;
            _respStringBuffer = string.Empty;
            sysCmdRunning = false;
            processId = -1;
        }

        public void SetProcessOutputHandler(ProcessOutputHandler evHandler) { this.sOutHandler = evHandler; }

        public void SetProcessStderrHandler(ProcessOutputHandler evHandler) { this.sErrHandler = evHandler; }

        public ExecuteExt() { Init(); }

        /// <summary>
        /// Runs command and args through the program from GetComSpecContent with /c in cwd and
        /// returns all stdout text; stderr text is traced as an error and the exit code is not
        /// returned.
        /// </summary>
        public string ExecuteCommandWithOutput(string command, string args, string cwd)
        {
            int retVal;
            ProcessStartInfo start = new ProcessStartInfo(ExeAndDirectories.GetComSpecContent(), "/c " + command + " " + args);
            start.WorkingDirectory = cwd;
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;

            System.Diagnostics.Process proc = System.Diagnostics.Process.Start(start);
            processId = proc.Id;
            // stderr is drained asynchronously while stdout is read synchronously, so neither pipe
            // can fill up and stall the child while the other is being read.
            System.Threading.Tasks.Task<string> errTask = proc.StandardError.ReadToEndAsync();
            string output = proc.StandardOutput.ReadToEnd();
            string err = errTask.Result;
            if (err != null && err.Length > 0) { Trace.Error(err); }
            // ReadToEnd has already seen end of stream, so this wait only covers the remaining
            // time until the child's exit is reported.
            proc.WaitForExit();
            retVal = proc.ExitCode;
            processId = -1;
            proc.Close();
            return output;
        }

        // Long running operations
        // - returns exit code
        public int ExecuteLongRunningCommand(string path , string command , string parameters)
        {
            int retVal = 0;
            // Starts command directly, without a shell wrapper or output redirection, and blocks
            // with no timeout until the child exits.
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            ProcessStartInfo start = new ProcessStartInfo();
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.FileName = command;
            start.WorkingDirectory = path;
            start.Arguments = parameters;
            process.StartInfo = start;
            Trace.Info("Starting long running command processing:  " + command );
            this._processStartTimeUTC = System.DateTime.Now;
            process.Start();
            processId = process.Id;
            // Now wait to exit
            if (!process.HasExited)
            {
                process.WaitForExit();
            }
            if (!process.HasExited)
            {
                Trace.Warn("Forced termination...");
            }
            // Return code only if exited
            if (process.HasExited)
            {
                // ExitCode can throw when the exit information is not available; the catch keeps
                // retVal at 0 and only logs a warning.
                try { retVal = process.ExitCode; }
                catch (Exception){ Trace.Warn("Could not get processe return value, maybe killed.."); }
                processId = -1;
            }
            // Get process performance information
            this._processExitTimeUTC = System.DateTime.Now;
            // Example: a start stamp of 12:00:00.000 and an exit stamp of 12:00:01.250 log 1250
            // ms; G10 keeps up to ten significant digits.
            Trace.Info("Process finished in " + this._processExitTimeUTC.Subtract(this._processStartTimeUTC).TotalMilliseconds.ToString("G10") + " ms with exit code : " + retVal.ToString()); 
            // Done , return exit code
            return process.ExitCode;
        }

        // Short running commands
        // - get output from one line response or exit code 
        public int SynchSysCmd(string command) { return SynchSysCmd(command, false); }
        /// <summary>
        /// Without shellExec, the command runs through the GetComSpecContent program with /C, and
        /// the method waits up to 20 s and then kills the child. With shellExec, the command is
        /// handed to the shell, and 0 comes back after a 100 ms pause with no wait.
        /// </summary>
        public int SynchSysCmd(string command, bool shellExec)
        {
            int retVal = 0;
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            ProcessStartInfo start = new ProcessStartInfo();
            if (!shellExec)
            {
                start.WindowStyle = ProcessWindowStyle.Hidden;
                start.FileName = ExeAndDirectories.GetComSpecContent();
                start.Arguments = "/C " + command;
            }
            else
            {
                start.UseShellExecute = true;
                start.FileName = command;
            }
            process.StartInfo = start;
            Trace.Info("Starting CLI command execution :  " + command );
            this._processStartTimeUTC = System.DateTime.Now;
            process.Start();
            processId = process.Id;
            // Engine does not write fast enough, or at all if close-app is done immediately after execute -> forward close
            System.Threading.Thread.Sleep(100);
            // Shell starts are not waited on, so processId keeps the started id and the returned 0
            // is not the child's exit code.
            if (shellExec) { return 0; }
            // Return value can be read only after process terminates
            // synch, waiting for exit..
            if (!process.HasExited){ process.WaitForExit(20000); }
            // After the 20000 ms timeout the child is killed and awaited, and any failure of Kill,
            // such as the child ending in between, is ignored; the exit code read next is then the
            // killed child's.
            if (!process.HasExited){ Trace.Warn("Forced termination..."); try { process.Kill(); process.WaitForExit(); } catch (Exception) { } }
            // Return code only if exited
            if (process.HasExited)
            {
                try { retVal = process.ExitCode; }
                catch (Exception){ Trace.Warn("Could not get processe return value, maybe killed.."); }
                processId = -1;
            }
            // Get process performance information
            this._processExitTimeUTC = System.DateTime.Now;
            Trace.Info("Process finished in " + this._processExitTimeUTC.Subtract(this._processStartTimeUTC).TotalMilliseconds.ToString("G10") + " ms with exit code : " + retVal.ToString() );
            // Done , return exit code
            return retVal;
        }

        /// <summary>
        /// Raised on a background thread for each stdout line of a SynchSysCmdResp child. Without a
        /// handler, the line plus a newline is appended to the buffer, so the null Data at end of
        /// stream adds one trailing line break.
        /// </summary>
        protected void _sysCmdDataRcVdEvHandler(object sendingProcess,System.Diagnostics.DataReceivedEventArgs outLine)
        {
            if (this.sOutHandler == null)
            {
                // Collect to data buffer
                this._respStringBuffer = this._respStringBuffer + outLine.Data+ Environment.NewLine;
            }
            else
            {
                // handle thru event
                this.sOutHandler(true, outLine.Data);
            }
        }

        /// <summary>
        /// Clearing sysCmdRunning is what lets IsRunning and WaitIfRunning see a SynchSysCmdResp
        /// child as finished.
        /// </summary>
        protected void _sysCmdProcessExited(object sender, System.EventArgs e)
        {
            this.sysCmdRunning = false;
            Trace.Info("Process finished..");
            if (this.sOutHandler != null)
            {
                // Send empty to indicate done..
                this.sOutHandler(false, string.Empty);
            }
        }

        public string SynchSysCmdResp(string command) { return SynchSysCmdResp(command, false); }
        /// <summary>
        /// Here shellExec still launches the GetComSpecContent program with /C, but through the
        /// shell and without stdout redirection. In that case nothing is collected and the
        /// BlankOutput() start value is returned.
        /// </summary>
        public string SynchSysCmdResp(string command, bool shellExec)
        {
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            ProcessStartInfo start = new ProcessStartInfo();
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.FileName = ExeAndDirectories.GetComSpecContent();
            start.Arguments = "/C " + command;
            start.RedirectStandardOutput = !shellExec;
            start.CreateNoWindow = true;
            start.UseShellExecute = shellExec;
            // Output bytes are decoded as ASCII, so any byte above 127 arrives as '?' instead of
            // its original character.
            if (!shellExec) { start.StandardOutputEncoding = System.Text.Encoding.ASCII; }
            process.StartInfo = start;
            // Exited fires only when EnableRaisingEvents is true, and that event is the only place
            // that clears sysCmdRunning.
            process.EnableRaisingEvents = true;
            process.Exited += new EventHandler(_sysCmdProcessExited);
            process.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(_sysCmdDataRcVdEvHandler);
            // Runningflags

            sysCmdRunning = false;

            Trace.Info("Starting CLI command execution with Output:  " + command );
            this._processStartTimeUTC = System.DateTime.Now;
            // Reset before the start so that text collected by an earlier call is not returned
            // again.
            _respStringBuffer = ExeAndDirectories.BlankOutput();
            bool startSuccess = false;

            try
            {
                process.Start();
                processId = process.Id;
                startSuccess = true;
                sysCmdRunning = true;
            }
            catch (System.Exception e)
            {
                Trace.Error("Failed to start command " + command);
                Trace.Error(e.ToString());
                processId = -1;
            }

            if (startSuccess)
            {
                if (!shellExec) { process.BeginOutputReadLine(); }
                // Synch
                if (process.WaitForExit(10000)) { process.WaitForExit(); }
                processId = -1;
            }

            // Get process performance information
            this._processExitTimeUTC = System.DateTime.Now;
            Trace.Info("Process finished in " + this._processExitTimeUTC.Subtract(this._processStartTimeUTC).TotalMilliseconds.ToString("G10") + " ms.");

            return (_respStringBuffer);
        }

        // Execute command , commandline has to parsed to executable and arguments, evil unsafe way
        public bool Run(string commandline)
        {
            // A commandline that starts with the Quote() marker takes everything up to the next
            // marker as the executable and the untrimmed rest as the arguments. Any other
            // commandline is split on spaces and its first token becomes the executable.
            bool retVal = false;
            bool keyFound = false;
            string execu = ExeAndDirectories.BlankOutput();
            string args = ExeAndDirectories.BlankOutput();
            commandline = commandline.Trim();

            if (commandline.StartsWith(ExeAndDirectories.Quote()))
            {
                int secondQuote = commandline.IndexOf(ExeAndDirectories.Quote(),1);
                // IndexOf starts at 1 to skip the opening marker; with no closing marker, the line
                // falls back to plain splitting with the marker left in the first token.
                if (secondQuote >= 1)
                {
                    keyFound = true;
                    execu = commandline.Substring(1, secondQuote - 1);
                    args = commandline.Substring(secondQuote + 1);

                }
            }
            if (!keyFound)
            {
                // Tokens after the first are appended to args, built on the BlankOutput() start
                // value, with Space() between them; the empty tokens produced by repeated spaces
                // are included too.
                string[] values = commandline.Split(' ');
                execu = values[0];
                for (int x = 1; x < values.Length; x++)
                {
                    if (x > 1)
                    {
                        args += ExeAndDirectories.Space();
                    }
                    args += values[x];
                }
            }
            // Nyt kaikki osattu erottaa, suorita ko. komento
            retVal = RunWithParams(execu, args);
            return retVal;
        }       

        // Executable + arguments
        public bool RunWithParams(string executable, string parameters) { return RunWithParams(executable, parameters , ExeAndDirectories.BlankOutput() , true);  }
        /// <summary>
        /// Starts executable asynchronously with stdin, stdout and stderr redirected and returns
        /// right after the start. The end of the run is signalled through _onProcessExited and the
        /// output handler's final call.
        /// </summary>
        public bool RunWithParams(string executable , string parameters , string workingDirectory , bool createNoWindow)
        {
            if (syncProcessPending)
            {
                Trace.Warning("Previous running waiting to be cleared..");
                return false;
            }
            // Use process instance to redirect output - wants to continue, use events to wait exit
            _processExitTimeUTC = System.DateTime.Now;
            _processStartTimeUTC = _processExitTimeUTC;
            process = new System.Diagnostics.Process();
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardInput = true;

            process.StartInfo.FileName = executable;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.Arguments = parameters;
            process.StartInfo.CreateNoWindow = createNoWindow;
            process.StartInfo.WorkingDirectory = workingDirectory;

            Trace.Info("Starting CLI command execution  " + executable + " with params: " + parameters);
            bool startSuccess = false;
            // Set before Start so IsRunning reports true from the start onward; the catch resets
            // it so that a failed start does not block later calls.
            syncProcessPending = true;

            try
            {
                process.Start();
                processId = process.Id;

                // Event handlers read event delegates
                process.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(_dataRcVdEvHandler);
                // Start reading stdout
                process.BeginOutputReadLine();

                // Event handlers read event delegates
                process.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(_errDataRcVdEvHandler);
                // Start reading stderr
                process.BeginErrorReadLine();

                // On process exit
                process.Exited += new EventHandler(_onProcessExited);
                // Exited is raised only once this is true; the handler was subscribed first so the
                // event is not missed.
                process.EnableRaisingEvents = true;
                startSuccess = true;
            }
            catch (System.Exception e)
            {
                Trace.Error("Failed to start command " + executable + " with params: " + parameters);
                Trace.Error(e.ToString());
                processId = -1;
                syncProcessPending = false;
                return false;
            }
            // Start to mark true run time after possible file read delay
            if (startSuccess)
            {
                // Restamped so the measured run time excludes the setup above; equal stamps make
                // GetRunTime treat the run as still going.
                _processExitTimeUTC = System.DateTime.Now;
                _processStartTimeUTC = _processExitTimeUTC;
                Trace.Info("Successfull process start.");
            }

            return startSuccess;
        }

        protected void _dataRcVdEvHandler(object sendingProcess,System.Diagnostics.DataReceivedEventArgs outLine)
        {
            // Null Data, which marks end of stream, and empty lines are dropped. Whitespace-only
            // lines are not traced but still reach the handler as an empty string after Trim, and
            // traced lines keep their untrimmed text.
            if (string.IsNullOrEmpty(outLine.Data))
            {
                return;
            }
            string s = outLine.Data;
            s = s.Trim();
            if (s.Length > 0)  { Trace.Info("Process output : " + outLine.Data); }
            if (sOutHandler != null) { sOutHandler(true, s); }
        }

        protected void _errDataRcVdEvHandler(object sendingProcess, System.Diagnostics.DataReceivedEventArgs outLine)
        {
            // Same filtering as _dataRcVdEvHandler, but for stderr and the stderr handler, which
            // never gets an end-of-run call.
            if (string.IsNullOrEmpty(outLine.Data))
            {
                return;
            }
            string s = outLine.Data;
            s = s.Trim();
            if (s.Length > 0) { Trace.Info("CLI stderr output : " + outLine.Data); }            
            if (sErrHandler  != null) { sErrHandler(true, s); }
         }

        public bool WriteToStdIn(string text)
        {
            // Returns whether text was written: nothing is written unless IsRunning is true.
            bool retVal = this.IsRunning();
            if (retVal) { this.process.StandardInput.Write(text); }
            return retVal;
        }

        public bool WriteLineToStdIn(string textline)
        {
            bool retVal = this.IsRunning();
            if (retVal) { this.process.StandardInput.WriteLine(textline); }
            return retVal;
        }

        public StreamWriter GetStdInStreamWriter()
        {
            bool retVal = this.IsRunning();
            // Returns null when nothing is running, so callers must check before writing.
            if (!retVal) { return null; }
            return this.process.StandardInput;
        }

        public bool IsRunning()
        {
            // Covers both an asynchronous RunWithParams child and a SynchSysCmdResp child.
            if (syncProcessPending || sysCmdRunning)
            {
                return true;
            }
            return false;
        }

        public void Kill()
        {
            if (syncProcessPending || sysCmdRunning)
            {
                // Exceptions from Kill, such as the child having already exited, are swallowed.
                try { process.Kill(); }
                catch (Exception) { /** noop */ }
            }
        }

        // Polling to wait if we limit the CLI wait time, general use
        // send warning to response with process is already terminated
        // if true - wait ok , else timeout
        public bool WaitIfRunning(double timeoutMs)
        {
            // Returns false when nothing is running after the initial 10 ms pause, or when
            // timeoutMs passes first, and true once IsRunning turns false in time. Example: a
            // timeoutMs of 500 with a child ending after 200 ms returns true after about 200 ms of
            // 1 ms polls.
            bool retVal = true;

            // Allow some small time to wait for process to be there!..
            System.Threading.Thread.Sleep(10);

            if (!IsRunning()) 
            {
                Trace.Warn("Synch process is not running..");
                return false;
            }

            System.DateTime t = System.DateTime.Now;
            while (IsRunning())
            {
                System.Threading.Thread.Sleep(1);
                if ((System.DateTime.Now.Subtract(t).TotalMilliseconds > timeoutMs)) { retVal = false; break; }
            }
            Trace.Info("Killed: " + retVal.ToString() );
            return retVal;

        }

        // Either last duration, or estimated runtime if process is still running
        public TimeSpan GetRunTime()
        {
            // While a run is still going, both stamps still hold the same start value (difference
            // under 2 ms), so the time elapsed since the start is returned. Once _onProcessExited
            // stamps the exit, the fixed difference is returned. Example: a start at 10.000 s and
            // a call at 13.500 s while still running give 3500 ms.
            double valtest;
            if (IsRunning()) // not yet finished, poll current runtime by poll call (average minimum)
            {
                valtest = this._processExitTimeUTC.Subtract(this._processStartTimeUTC).TotalMilliseconds; 
                 // should be 0 since it is copied above... give some time to catch up
                if (valtest < 2)
                {
                    return System.DateTime.Now.Subtract(this._processStartTimeUTC);
                }
            }
            return this._processExitTimeUTC.Subtract(this._processStartTimeUTC); // exited, use fixed last runtime
        }

        /// <summary>
        /// Raised on a background thread when the RunWithParams child ends. WaitForExit first lets
        /// stdout and stderr reading finish, so all line events precede the end-of-run call to the
        /// output handler. The flag and exit stamp are set before GetRunTime so that it logs the
        /// final duration.
        /// </summary>
        protected void _onProcessExited(object sender, System.EventArgs e)
        {
            try { this.process.WaitForExit(); }
            catch (Exception) {  /** suppress */   }
            syncProcessPending = false;
            this._processExitTimeUTC = System.DateTime.Now;
            Trace.Info("Process finished in " + this.GetRunTime().TotalMilliseconds.ToString("G10") + " ms.");
            if (sOutHandler != null) { sOutHandler(false, ExeAndDirectories.BlankOutput()); }

            // Close releases the handle and redirected streams of the finished child, and
            // processId then goes back to -1.
            try { this.process.Close(); }
            catch (Exception) {  /** suppress */   }

            this.processId = -1;

        }            
    }
}
