using System;
namespace Norvinia.Diagnostics
{
    /// <summary>
    /// FlexConsole is used for redirecting Console output
    /// to alternative traces, and also running interactive
    /// sessioncs where Ctrl-c break the interactive run 
    /// </summary>
    public static class FlexConsole
    {

        // As messages are calculated, a return value can be set with
        // SetRetvalAndMsg( int rval, object msg )
        // and perhaps the easiest way to use FlexConsole, using
        // WriteReturnValueAndMsg() for the final status line,
        // a normal exit can happen also with this signature: 
        // return FlexConsole.GetRetval(), or just return;  for void main()
        // Notes:
        // + first time rvalue is set with this function the return
        //   value is protected so that subsequent calls have no effect. 
        static private bool _retvalSet = false;
        static private int _retval = 0;
        static private string _retmessage = "";

        public static void Write(string s)
        {
            Console.Write(s);
        }
        public static void WriteLine()
        {
            Console.WriteLine();
        }
        public static void WriteLine(string s)
        {
            Console.WriteLine(s);
        }
        public static void SetRetvalAndMsg(int rval, object msg)
        {
            // Only the first call takes effect. Later calls return here, so the first status set
            // is the one reported.
            if (_retvalSet) {
                return;
            }
            _retvalSet = true;
            _retval = rval;
            // The cast throws InvalidCastException if msg is not a string. A null msg is stored as
            // null.
            _retmessage = (string)msg;
        }

        public static bool IsRetvalSet()
        {
            return _retvalSet;
        }
        public static int GetRetval()
        {
            return _retval;
        }
        public static string GetReturnMsg()
        {
            return _retmessage;
        }

        public static void WriteReturnValueAndMsg(int retval, string msg)
        {
            // Only zero prints the +OK form. Any other value, negative included, prints the error
            // form; for example (3, "done") gives "- ERROR: (3) done".
            if (retval == 0) {
                Console.WriteLine("+OK: (" + "0" + ") " + msg);
            }
            else {
                Console.WriteLine("- ERROR: (" + retval.ToString() + ") " + msg);
            }
        }
    }
}
