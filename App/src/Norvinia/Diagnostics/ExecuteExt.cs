using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using Thread = System.Threading.Thread;

namespace Norvinia.Diagnostics 
{
    /// <summary>
    /// Execute(Ext) class is intended to serve for executing other
    /// EXE and CMD files from within a probe EXE, for both synchronous
    /// and asyncronous (EXE)  execution.
    /// </summary>
    public class ExecuteExt 
    {
    
        int _processId = -1;
        /// <summary>
        /// Public function to return the OS process ID
        /// </summary>
        public int ProcessId
        {
            get { return this._processId; }
        }
        
        /// <summary>
        /// Init - redefines fields that may have been used earlier
        /// </summary>
        protected void Init()
        {
            _extProcessRunning = false;
		    _stopTime = DateTime.Now;
		    _startTime = _stopTime;
		    _sysCmdCumulatingResponse = "";
		    _sysCmdExecuting = false;
		    _processId = -1;
	    }
	    
	    /// <summary>
	    /// Common delegate signature is
	    /// void MyHandler(bool running, string singleTextLine)
	    /// where if first param false, the process has ended.
	    /// Second param always contains text normally, or is empty
	    /// string in case of last 'dummy' value that is a signal
	    /// that the process has ended.
	    /// </summary>
        public delegate void ProcessOutputHandler(bool running, string s);
        ProcessOutputHandler _processOutputHandler;
    
        ProcessOutputHandler _processStderrOutputHandler;
	    
	    public void SetProcessOutputHandler(ProcessOutputHandler evHandler)
	    {
		    _processOutputHandler = evHandler;
	    }
	    public void SetProcessStderrHandler(ProcessOutputHandler evHandler)
	    {
		    _processStderrOutputHandler = evHandler;
	    }
	    
	    
	    public ExecuteExt() 
	    {
	        Init();
	    }

        /// <summary>
        /// Run a system command line command (like DIR or PING www.google.com) and return
        /// stdin as the retuvalue.
        /// </summary>
        /// <returns></returns>
        public string ExecuteCommandWithOutput(string command, string args, string cwd)
        {
            ProcessStartInfo pi = new ProcessStartInfo("cmd.exe", "/c " + command + " " + args);

            pi.WorkingDirectory = cwd;
            pi.CreateNoWindow = true;
            pi.UseShellExecute = false;
            pi.RedirectStandardError = true;
            pi.RedirectStandardOutput = true;

            Process p = Process.Start(pi);
            _processId = p.Id;

            var errTask = p.StandardError.ReadToEndAsync();
            string val = p.StandardOutput.ReadToEnd();
            string errval = errTask.Result;

            int ec = p.ExitCode;
            _processId = -1;
            
            p.Close();
            return val;
        }

        /// <summary>
        /// Run a program that may output 'forever'... so instead of setting stdin redirection 
        /// we use a callback handler to react to lines coming from the running process
        /// </summary>
        /// <returns></returns>
        public int ExecuteLongRunningCommand(string path, string command, string parameters)
        {
            int iExitCode = 0;
            Process myProcess = new Process();
            //We use the shell to execute since we can then redirect the std out / std error
            ProcessStartInfo myProcessStartInfo = new ProcessStartInfo();
            myProcessStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            myProcessStartInfo.FileName = command;
            myProcessStartInfo.WorkingDirectory = path;
            myProcessStartInfo.Arguments = parameters;
            myProcess.StartInfo = myProcessStartInfo;

            Norvinia.Diagnostics.Trace.Info("SysCmd start: " + command);
            _startTime = DateTime.Now;
            myProcess.Start();
            _processId = myProcess.Id;
           

            if (!myProcess.HasExited) {
                myProcess.WaitForExit();
            }

            if (!myProcess.HasExited) {
                Norvinia.Diagnostics.Trace.Warn("WARNING: syscmd possibly not successful");
            }
            //If process has ended, read the exit code
            if (myProcess.HasExited) {
                try {
                    iExitCode = myProcess.ExitCode;
                }
                catch (System.Exception ) {
                    Norvinia.Diagnostics.Trace.Warn(":: WARNING: exitcode reading exc");
                }
                _processId = -1;
            }

            _stopTime = DateTime.Now;
            Norvinia.Diagnostics.Trace.Info("SysCmd finished in " + (_stopTime.Subtract(_startTime).TotalMilliseconds.ToString("F1")) + " ms with exitCode=" + iExitCode.ToString());
            return myProcess.ExitCode;
        }


        /// <summary>
        /// Run system command (not for executing other EXE-files!)
        /// </summary>
        /// <returns></returns>
        public int SynchSysCmd(string command)
        {
            return SynchSysCmd(command, false);
        }

        /// <summary>
        /// Same as above, but with possibility to enable ShellExecute... note: 
        /// when using shell exec, you do not get a file handle to run process, so we
        /// provide no trust on what the returnvalue is - always return zero with shell exec
        /// </summary>
        /// <param name="command"></param>
        /// <param name="shellExec"></param>
        /// <returns></returns>
        public int SynchSysCmd(string command, bool shellExec)
        {
            int iExitCode = 0;
            Process myProcess = new Process();
            //We use the shell to execute since we can then redirect the std out / std error
            ProcessStartInfo myProcessStartInfo = new ProcessStartInfo();
            if (!shellExec) {
                myProcessStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                myProcessStartInfo.FileName = "cmd.exe";
                myProcessStartInfo.Arguments = "/C " + command;
            }
            else {
                myProcessStartInfo.UseShellExecute = true;
                myProcessStartInfo.FileName = command;
            }
            myProcess.StartInfo = myProcessStartInfo;

            Norvinia.Diagnostics.Trace.Info("SysCmd start: " + command);
            _startTime = DateTime.Now;
            myProcess.Start();
            _processId = myProcess.Id;
                             
            // Wait a bit
            System.Threading.Thread.Sleep(100);

            if (shellExec) {
                return 0;
            }

            if (!myProcess.HasExited) {
                myProcess.WaitForExit(20 * 1000);
            }

            if (!myProcess.HasExited) {
                Norvinia.Diagnostics.Trace.Warn("WARNING: syscmd possibly not successful");
            }
            //If process has ended, read the exit code
            if (myProcess.HasExited) {
                try {
                    iExitCode = myProcess.ExitCode;
                }
                catch (System.Exception ) {
                    Norvinia.Diagnostics.Trace.Warn(":: WARNING: exitcode reading exc");
                }
                _processId = -1;
            }

            _stopTime = DateTime.Now;
            Norvinia.Diagnostics.Trace.Info("SysCmd finished in " + (_stopTime.Subtract(_startTime).TotalMilliseconds.ToString("F1")) + " ms with exitCode=" + iExitCode.ToString());
            return iExitCode;
        }

        //++++++++++++++++++++++++++++++++++++++++++++++++++
        // SYSCMD + its RESPONSE TEXT

        string _sysCmdCumulatingResponse;
        bool _sysCmdExecuting;

        protected void _sysCmdDataRcVdEvHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (_processOutputHandler == null) {
                _sysCmdCumulatingResponse += outLine.Data + "\r\n";
            }
            else {
                _processOutputHandler(true, outLine.Data);
            }
        }

        protected void _sysCmdProcessExited(object sender, System.EventArgs e)
        {
            _sysCmdExecuting = false;
            Trace.Info("_sysCmdProcessExited");
            if (_processOutputHandler != null) {
                _processOutputHandler(false, "");
            }
        }


        /// <summary>
        /// Run system command, obtaining also its command-line responsetext as return value
        /// </summary>
        /// <returns></returns>
        public string SynchSysCmdResp(string command)
        {
            return SynchSysCmdResp(command, false);
        }

        public string SynchSysCmdResp(string command, bool shellExec)
        {
            Process p = new Process();
            //We use the shell to execute since we can then redirect the std out / std error
            ProcessStartInfo si = new ProcessStartInfo();
            si.WindowStyle = ProcessWindowStyle.Hidden;
            si.FileName = "cmd.exe";
            si.Arguments = "/C " + command;
            si.RedirectStandardOutput = !shellExec;
            si.CreateNoWindow = true;
            si.UseShellExecute = shellExec;
            if (!shellExec) {
                si.StandardOutputEncoding = System.Text.Encoding.ASCII;
            }
            p.StartInfo = si;

            p.EnableRaisingEvents = true;
            //On exit and received data handlers
            p.Exited += new EventHandler(_sysCmdProcessExited);
            p.OutputDataReceived += new DataReceivedEventHandler(_sysCmdDataRcVdEvHandler);

            _sysCmdExecuting = false;
            Trace.Info("SysCmdResp start: " + command);
            _startTime = DateTime.Now;
            _sysCmdCumulatingResponse = "";

            bool started = false;
            try {
                p.Start();
                _processId = p.Id;
                started = true;
                _sysCmdExecuting = true;
            }
            catch (System.Exception exc) {
                Trace.Error("SysCmdResp: failure starting " + command);
                Trace.Error(exc.ToString());
                _processId = -1;
            }


            if (started) {
                if (!shellExec) {
                    p.BeginOutputReadLine();
                }
                if (p.WaitForExit(10*1000)) {
                    p.WaitForExit();
                }
                _processId = -1;
            }
            _stopTime = DateTime.Now;


            Trace.Info("SysCmdResp finished in " + (_stopTime.Subtract(_startTime).TotalMilliseconds.ToString("F1")) + " ms");
            return _sysCmdCumulatingResponse;
        }


        /// <summary>
        /// Run with commandline as string (parsing is performed here).
        /// </summary>
        /// <returns></returns>
        public bool Run(String commandline)
        {
            bool bret = false;
            bool hasquotes = false;

            string executable = "";
            string parameters = "";

            // need to split into exe and params...
            commandline = commandline.Trim();

            if (commandline.StartsWith("\"")) {
                int endQuote = commandline.IndexOf("\"", 1);
                if (endQuote >= 1) {
                    hasquotes = true;
                    executable = commandline.Substring(1, endQuote - 1);
                    parameters = commandline.Substring(endQuote + 1);
                }
            }

            if (!hasquotes) {
                String[] parts = commandline.Split(' ');
                executable = parts[0];

                for (int i = 1; i < parts.Length; i++) {
                    if (i > 1)
                        parameters += " ";
                    parameters += parts[i];
                }
            }

            bret = RunWithParams(executable, parameters);

            return bret;
        }


        bool _extProcessRunning;
        System.DateTime _startTime;
        System.DateTime _stopTime;
        Process _userProcess;

        /// <summary>
        /// Public run function with process parameters
        /// 
        /// / USE "start" method for SYSCMD
        /// </summary>
        /// <returns></returns>
        public bool RunWithParams(string executable, string parameters)
        {
            // Default parameters
            return RunWithParams(executable, parameters, "", /*createNoWindow=*/true);
        }
        public bool RunWithParams(string executable, string parameters, string workingDirectory, bool createNoWindow)
        {
            if (_extProcessRunning) {
                Norvinia.Diagnostics.Trace.Warning("ExecuteExt: Error: previous process still running.");
                return false;
            }

            //Take the current time
            _stopTime = DateTime.Now;
            _startTime = _stopTime;

            _userProcess = new Process();

            _userProcess.StartInfo.RedirectStandardInput = true;
            _userProcess.StartInfo.RedirectStandardOutput = true;
            _userProcess.StartInfo.RedirectStandardError = true;
            _userProcess.StartInfo.FileName = executable;
            _userProcess.StartInfo.UseShellExecute = false;
            _userProcess.StartInfo.Arguments = parameters;
            _userProcess.StartInfo.CreateNoWindow = createNoWindow;
            _userProcess.StartInfo.WorkingDirectory = workingDirectory;

            //Trace
            Norvinia.Diagnostics.Trace.Info("ExecuteExt: [Starting:] " + executable + "  [Args:] " + parameters);

            bool bret = false;
            // SET TRUE - try exec
            _extProcessRunning = true;

            try {
                _userProcess.Start();
                _processId = _userProcess.Id;
                _userProcess.OutputDataReceived += new DataReceivedEventHandler(_dataRcVdEvHandler);
                _userProcess.BeginOutputReadLine();
                _userProcess.ErrorDataReceived += new DataReceivedEventHandler(_errDataRcVdEvHandler);
                _userProcess.BeginErrorReadLine();
                // Process exit callback
                _userProcess.Exited += new System.EventHandler(_onProcessExited);
                _userProcess.EnableRaisingEvents = true;
                bret = true;
            }
            catch (System.Exception exc) {
                Norvinia.Diagnostics.Trace.Error("ExecuteExt Error: failure starting " + executable + "  [Args:]" + parameters);
                Norvinia.Diagnostics.Trace.Error(exc.ToString());
                _processId = -1;
                _extProcessRunning = false;
                bret = false;
            }

            if (bret) {
                _stopTime = DateTime.Now;
                _startTime = _stopTime;
                Norvinia.Diagnostics.Trace.Info("ExecuteExt: Process started OK");
            }

            return bret;
        }

        protected void _dataRcVdEvHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Normal data from app to us
            if (!String.IsNullOrEmpty(outLine.Data)) {
                string d = outLine.Data;
                d = d.Trim();
                if (d.Length > 0) {
                    Trace.Info("> " + outLine.Data);
                }
                if (_processOutputHandler != null)
                    _processOutputHandler(true, d);
            }
        }

        protected void _errDataRcVdEvHandler(object sendingProcess, DataReceivedEventArgs outLine)
        {
            // Stderr data from app to us
            if (!String.IsNullOrEmpty(outLine.Data)) {
                string d = outLine.Data;
                d=d.Trim();
                if (d.Length > 0) {
                    Trace.Info("Err> " + outLine.Data);
                }
                if (_processStderrOutputHandler != null)
                    _processStderrOutputHandler(true, d);
            }
        }


        /// <summary>
        /// Write text to standard-in
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public bool WriteToStdIn(string text)
        {
            bool ret = IsRunning();
            if (ret) {
                _userProcess.StandardInput.Write(text);
            }
            return ret;
        }

        /// <summary>
        /// Write line to stndard-in
        /// </summary>
        /// <param name="textline"></param>
        /// <returns></returns>
        public bool WriteLineToStdIn(string textline)
        {
            bool ret = IsRunning();
            if (ret) {
                _userProcess.StandardInput.WriteLine(textline);
            }
            return ret;
        }

        /// <summary>
        /// Obtain StreamWriter to write at will
        /// </summary>
        /// <returns></returns>
        public StreamWriter GetStdInStreamWriter()
        {
            if (!IsRunning()) {
                return null;
            }
            return _userProcess.StandardInput; // stream
        }

        /// <summary>
        /// Is any process running
        /// </summary>
        /// <returns>System.Boolean.</returns>
        public bool IsRunning()
        {
            if (_extProcessRunning || _sysCmdExecuting) {
                return true;
            }
	        return false;
        }

        /// <summary>
        /// Stop whatever process
        /// </summary>
        public void Kill()
        {
            if (_extProcessRunning || _sysCmdExecuting) {
                try {
                    _userProcess.Kill();
                }
                catch (System.Exception) {
                    // ignore
                }
            }
        }


        /// <summary>
        /// This is clumsy, blocking way to await for process to finish -
        /// maybe better is that you send onProcessExited as delegate and that way
        /// just send next command when needed... to be continued 
        /// But this is an OK helper for geenric top level cmdline test program
        /// that e.g. can kill process with ctrl-c... even if in wait.
        /// </summary>
        /// <returns></returns>
        public bool WaitIfRunning(double timeoutMs)
        {
            bool isOK = true;

            System.Threading.Thread.Sleep(10);
            if (!IsRunning()) {
                Norvinia.Diagnostics.Trace.Warn("ExecuteExt( ):  WaitIfRunning - not even running");
                return false;
            }

            DateTime dt = DateTime.Now;
            while (IsRunning()) {
                // Have a little pause with sleep
                System.Threading.Thread.Sleep(1);
                TimeSpan ts = DateTime.Now.Subtract(dt);

                if (ts.TotalMilliseconds > timeoutMs) {
                    isOK = false;
                    break;
                }
            }

            Norvinia.Diagnostics.Trace.Info("ExecuteExt( ): stopped waiting. Result = " + isOK.ToString());
            return isOK;
        }

        /// <summary>
        /// Obtain ProcessTime
        /// </summary>
        /// <returns></returns>
        public System.TimeSpan GetRunTime()
        {
            if (this.IsRunning()) {
                // evt. not stopped yet
                if (this._stopTime.Subtract(this._startTime).TotalMilliseconds < 2) {
                    return DateTime.Now.Subtract(_startTime);
                }
            }
            // Stopped..
            return _stopTime.Subtract(_startTime);
        }

        protected void _onProcessExited(object sender, System.EventArgs e)
        {
            try {
                _userProcess.WaitForExit();
            }
            catch (System.Exception ) {
            }
            _extProcessRunning = false;
            _stopTime = DateTime.Now;
            Trace.Info("::Ext process exit, runtime " + this.GetRunTime().TotalMilliseconds.ToString("F1") + " ms");

            if (_processOutputHandler != null)
                _processOutputHandler(false, "");

            try {
                _userProcess.Close();
            }
            catch (System.Exception ) {
            }
            _processId = -1;
        }

   
    
    }
}
