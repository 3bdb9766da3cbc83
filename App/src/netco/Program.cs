namespace netco
{
    /// <summary>
    /// NETCO CS start: settings from the command line and the program's .config file, then runs until shutdown.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            Core core = new Core();
            core.SetSettings(args);
            return core.MainLikeFunction();
        }
    }
}
