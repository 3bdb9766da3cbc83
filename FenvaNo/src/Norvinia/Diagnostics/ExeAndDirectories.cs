using System;

namespace Norvinia.Diagnostics
{
    /// <summary>
    /// Command interpreter and command-line pieces for ExecuteExt.
    /// </summary>
    public static class ExeAndDirectories
    {
        public static string GetComSpecContent() => Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
        public static string BlankOutput() => "";
        public static string Quote() => "\"";
        public static string Space() => " ";
    }
}
