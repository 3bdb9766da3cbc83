namespace FenvaNo.Traces;

/// <summary>
/// Start banner of HostShell: one line per option of the environment.
/// </summary>
public static class EnvOpts
{
    public const string NETCO_OPTION_VERSION = "HostShell - NETCO ICH gateway";
    public const string NETCO_OPTION_LEGACY = "  routes : /api/ping /api/info /v2/checkServerLife /api/auth /api/change_password/12 /api/make_hash[_std]";
    public const string NETCO_OPTION_STANDALONE = "           /api/decrypt_conf /api/decrypt_saxd /api/decrypt_conf_file /api/state /api/get_obj /api/post_obj /api/dump /stop";
    public const string NETCO_OPTION_NONSTANDARD_URLS = "  proxy  : /testc/c/{object}?verb=<name> (local) or ?Protocol=<Backends entry> (forwarded)";
    public const string NETCO_OPTION_USE_DBG_INFON = "  config : <ProcessName>.appsettings.json, sections ThisService, Backends, Kestrel";
    public const string NETCO_OPTION_USE_AUTH = "  env    : env_<Key> overrides ThisService:<Key>";
    public const string NETCO_OPTION_CFG_INI_CFG = "  args   : --cwd <dir> --process <name> --Section:Key <value>";
    public const string NETCO_OPTION_ANTIMAGIC2_CALLS = "";
}
