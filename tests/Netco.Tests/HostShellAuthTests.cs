using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Netco.Tests;

/// <summary>stubs/nml_backend.py on a free port, with a copy of stubs/nml_users.json (admin/admin-pass, ann/ann-pass, bob/bob-pass).</summary>
sealed class NmlStandIn : IDisposable
{
    public readonly string UsersFile;
    public readonly int Port = ProgramHost.FreePort();
    readonly Process _process;
    readonly string _dir = Directory.CreateTempSubdirectory("netco-nml-").FullName;

    public NmlStandIn()
    {
        UsersFile = Path.Combine(_dir, "nml_users.json");
        File.Copy(Path.Combine(ProgramHost.Root, "stubs", "nml_users.json"), UsersFile);
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(ProgramHost.Root, "stubs", "nml_backend.py"), "--port", Port.ToString(), "--users", UsersFile })
            psi.ArgumentList.Add(a);
        _process = Process.Start(psi);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Assert.True(ProgramHost.WaitFor(() =>
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, Port); return true; }
            catch (SocketException) { return false; }
        }, 20000), "nml stand-in did not start");
    }

    public string StoredHash(string username) =>
        JsonDocument.Parse(File.ReadAllText(UsersFile)).RootElement.EnumerateArray()
            .Single(u => u.GetProperty("username").GetString() == username).GetProperty("user_password_hash").GetString();

    public void Dispose()
    {
        try { _process.Kill(true); _process.WaitForExit(5000); } catch { }
        try { Directory.Delete(_dir, true); } catch { }
    }
}

public class HostShellAuthTests
{
    static ProgramHost StartHostShell(params string[] extraArgs)
    {
        var host = new ProgramHost();
        File.Copy(Path.Combine(ProgramHost.Root, "ElteRex", "HostShell.appsettings.json"), Path.Combine(host.WorkDir, "HostShell.appsettings.json"));
        return host.Start(ProgramHost.Dll("ElteRex", "HostShell"),
            new[] { "--cwd", host.WorkDir, "--Kestrel:Endpoints:Http:Url", $"http://127.0.0.1:{host.Port}" }.Concat(extraArgs));
    }

    static ProgramHost StartHostShell(NmlStandIn nml) => StartHostShell("--Backends:nml:Port", nml.Port.ToString());

    static async Task<JsonElement> Post(ProgramHost host, string path, string json)
    {
        var resp = await host.Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));
        Assert.Equal(200, (int)resp.StatusCode);
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
    }

    static Task<JsonElement> Auth(ProgramHost host, string username, string password) =>
        Post(host, "/api/auth", $"{{\"username\":\"{username}\",\"password\":\"{password}\",\"servicename\":\"web\",\"originip\":\"10.1.2.3\",\"trnid\":\"t-1\"}}");

    static Task<JsonElement> ChangePassword(ProgramHost host, string username, string password, string forUsername, string newPassword) =>
        Post(host, "/api/change_password/12", $"{{\"username\":\"{username}\",\"password\":\"{password}\",\"for_username\":\"{forUsername}\",\"newpassword\":\"{newPassword}\",\"trnid\":\"c-1\"}}");

    [Fact]
    public async Task Auth_with_the_right_password_answers_ok_with_userinfo_and_groupinfo()
    {
        using var nml = new NmlStandIn();
        using var host = StartHostShell(nml);
        var json = await Auth(host, "ann", "ann-pass");
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.Equal("ok", json.GetProperty("authstatus").GetString());
        Assert.Equal("authenticateuser", json.GetProperty("verb").GetString());
        Assert.Equal("t-1", json.GetProperty("trnid").GetString());
        Assert.Equal("10.1.2.3", json.GetProperty("originip").GetString());
        Assert.Equal(20, json.GetProperty("securesessionid").GetString().Length);
        var user = json.GetProperty("userinfo");
        Assert.Equal(2, user.GetProperty("_id").GetInt32());
        Assert.Equal("ann", user.GetProperty("username").GetString());
        Assert.Equal("Field", user.GetProperty("user_lastname").GetString());
        Assert.Equal(600, user.GetProperty("user_tmo_session_s").GetInt32());
        var group = JsonDocument.Parse(json.GetProperty("groupinfo").GetString()).RootElement;
        Assert.Equal("Operators", group.GetProperty("grp_ui_name").GetString());
    }

    [Fact]
    public async Task Auth_with_a_wrong_password_is_refused()
    {
        using var nml = new NmlStandIn();
        using var host = StartHostShell(nml);
        var json = await Auth(host, "ann", "bob-pass");
        Assert.Equal("error", json.GetProperty("authstatus").GetString());
        Assert.Equal("wrong username or password", json.GetProperty("error").GetString());
        Assert.Equal("", json.GetProperty("securesessionid").GetString());
        Assert.False(json.TryGetProperty("userinfo", out _));
    }

    [Fact]
    public async Task Auth_of_an_unknown_user_is_refused()
    {
        using var nml = new NmlStandIn();
        using var host = StartHostShell(nml);
        var json = await Auth(host, "zed", "ann-pass");
        Assert.Equal("error", json.GetProperty("authstatus").GetString());
        Assert.Equal("NML userlist command returns: user not found: zed", json.GetProperty("error").GetString());
        Assert.False(json.TryGetProperty("userinfo", out _));
    }

    [Fact]
    public async Task Auth_with_an_empty_username_answers_invalid_username()
    {
        using var host = StartHostShell();
        var json = await Auth(host, "", "ann-pass");
        Assert.Equal("error", json.GetProperty("authstatus").GetString());
        Assert.Equal("invalid parameter: username is empty", json.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Auth_is_forwarded_whole_to_the_IchGroup_url_and_its_answer_returned()
    {
        int port = ProgramHost.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        string seen = null;
        var serving = Task.Run(async () =>
        {
            var c = await listener.GetContextAsync();
            seen = c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " " + new StreamReader(c.Request.InputStream).ReadToEnd();
            c.Response.StatusCode = 202;
            c.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"ebanking\":\"accepted\"}"));
            c.Response.Close();
        });

        using var host = StartHostShell("--ThisService:IchGroup", $"http://127.0.0.1:{port}/ebank/auth");
        var resp = await host.Http.PostAsync("/api/auth", new StringContent("{\"username\":\"ann\",\"password\":\"p\"}", Encoding.UTF8, "application/json"));
        Assert.Equal(202, (int)resp.StatusCode);
        Assert.Equal("{\"ebanking\":\"accepted\"}", await resp.Content.ReadAsStringAsync());
        await serving;
        Assert.Equal("POST /ebank/auth {\"username\":\"ann\",\"password\":\"p\"}", seen);
    }

    [Fact]
    public async Task Changing_ones_own_password_stores_the_new_hash_and_only_the_new_password_authenticates()
    {
        using var nml = new NmlStandIn();
        using var host = StartHostShell(nml);
        string before = nml.StoredHash("ann");
        var json = await ChangePassword(host, "ann", "ann-pass", "", "ann-new");
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.Equal("changedevicepassword", json.GetProperty("verb").GetString());
        Assert.NotEqual(before, nml.StoredHash("ann"));
        Assert.Equal("ok", (await Auth(host, "ann", "ann-new")).GetProperty("authstatus").GetString());
        Assert.Equal("error", (await Auth(host, "ann", "ann-pass")).GetProperty("authstatus").GetString());
    }

    [Fact]
    public async Task An_admin_changes_another_users_password()
    {
        using var nml = new NmlStandIn();
        using var host = StartHostShell(nml);
        string adminHash = nml.StoredHash("admin");
        var json = await ChangePassword(host, "admin", "admin-pass", "bob", "bob-new");
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.Equal("bob", json.GetProperty("for_username").GetString());
        Assert.Equal(adminHash, nml.StoredHash("admin"));
        Assert.Equal("ok", (await Auth(host, "bob", "bob-new")).GetProperty("authstatus").GetString());
        Assert.Equal("error", (await Auth(host, "bob", "bob-pass")).GetProperty("authstatus").GetString());
    }

    [Fact]
    public async Task A_user_who_is_not_an_admin_cannot_change_another_users_password()
    {
        using var nml = new NmlStandIn();
        using var host = StartHostShell(nml);
        string bobHash = nml.StoredHash("bob");
        var json = await ChangePassword(host, "ann", "ann-pass", "bob", "taken-over");
        Assert.Equal("error", json.GetProperty("status").GetString());
        Assert.Equal("the password of another user can't be changed in this profile", json.GetProperty("error").GetString());
        Assert.Equal(bobHash, nml.StoredHash("bob"));
        Assert.Equal("ok", (await Auth(host, "bob", "bob-pass")).GetProperty("authstatus").GetString());
    }
}
