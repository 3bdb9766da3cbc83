namespace fa
{
    /// <summary>
    /// PelviLio's string table: banner, configuration section names, route paths and start/stop texts.
    /// </summary>
    public static class fl
    {
        public static string A() => "PelviLio - NETCO controller service";
        public static string a() => "  routes: /api/ping /api/info /v2/checkServerLife /testc/c/{object}";
        public static string B() => "  verbs : ?verb=<name> or a POST body {\"verb\":\"<name>\"}";
        public static string b() => "  config: <ProcessName>.appsettings.json, section ThisService";
        public static string C() => "  env   : env_<Key> overrides ThisService:<Key>";
        public static string c() => "  args  : --cwd <dir> --process <name> --Section:Key <value>";
        public static string D() => "  stop  : Ctrl+C or ?verb=shutdown";
        public static string d() => "";
        public static string E() => "PelviLio";
        public static string e() => "ThisService";
        public static string F() => "env_";
        public static string Eo() => "Kestrel";
        public static string EP() => "_Service";
        public static string f() => "ZettaProxy";
        public static string G() => "/api/ping";
        public static string g() => "/api/info";
        public static string H() => "/v2/checkServerLife";
        public static string h() => "/testc/c/{object}";
        public static string I() => "GET";
        public static string i() => "POST";
        public static string Ep() => "es> Stopped.";
        public static string EQ() => "es> Ctrl+C pressed — cleaning up...";
        public static string Fw() => "group";
        public static string FX() => ", version: ";
        public static string J() => "ThisService:hellomsg";
    }
}
