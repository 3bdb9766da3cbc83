using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ElteRex.HashCalc;
using Norvinia.Cryptography;

namespace Netco.Tests;

public class HostShellCryptoRouteTests
{
    static HostShellCryptoRouteTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    static ProgramHost StartHostShell()
    {
        var host = new ProgramHost();
        File.Copy(Path.Combine(ProgramHost.Root, "ElteRex", "HostShell.appsettings.json"), Path.Combine(host.WorkDir, "HostShell.appsettings.json"));
        return host.Start(ProgramHost.Dll("ElteRex", "HostShell"),
            new[] { "--cwd", host.WorkDir, "--Kestrel:Endpoints:Http:Url", $"http://127.0.0.1:{host.Port}" });
    }

    static async Task<(int status, string body)> Post(ProgramHost host, string path, byte[] body)
    {
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var resp = await host.Http.PostAsync(path, content);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync());
    }

    static Task<(int status, string body)> Post(ProgramHost host, string path, string json) => Post(host, path, Encoding.UTF8.GetBytes(json));

    /// <summary>A file as the product's tools make it: Protector.Encryption with the key and options DecryptFile uses.</summary>
    internal static byte[] Encrypt(string key, bool fileId, byte[] data, bool compressed = true)
    {
        string file = Path.GetTempFileName();
        try
        {
            new Protector { Key = key, UseFileId = fileId, FileId = "1", IsDataCompressed = compressed }.Encryption(data, file, false);
            return File.ReadAllBytes(file);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task Make_hash_routes_answer_the_hex_hash_of_salt_and_password()
    {
        using var host = StartHostShell();
        byte[] salt = { 0x0A, 0x1B, 0x2C };
        string body = "{\"username\":\"ann\",\"password\":\"s3cr\u00e9t\",\"salt\":\"0A1B2C\",\"ha\":\"sha-512\",\"hashlength\":16,\"trnid\":\"t-1\",\"verbattr\":\"va\"}";

        var (status, text) = await Post(host, "/api/make_hash", body);
        Assert.Equal(200, status);
        var json = JsonDocument.Parse(text).RootElement;
        Assert.Equal(Convert.ToHexString(SHA512.HashData(salt.Concat(Encoding.Unicode.GetBytes("s3cr\u00e9t")).ToArray()))[..32], json.GetProperty("message").GetString());
        Assert.Equal("makepwdhash", json.GetProperty("verb").GetString());
        Assert.Equal("t-1", json.GetProperty("trnid").GetString());
        Assert.Equal("va", json.GetProperty("verbattr").GetString());
        Assert.Equal("ok", json.GetProperty("status").GetString());

        (status, text) = await Post(host, "/api/make_hash_std", body);
        Assert.Equal(200, status);
        json = JsonDocument.Parse(text).RootElement;
        Assert.Equal(Convert.ToHexString(SHA512.HashData(salt.Concat(Encoding.UTF8.GetBytes("s3cr\u00e9t")).ToArray()))[..32], json.GetProperty("message").GetString());
        Assert.Equal("makepwdhashstd", json.GetProperty("verb").GetString());

        (status, text) = await Post(host, "/api/make_hash", "");
        Assert.Equal(400, status);
        Assert.Equal("HASH COMPUTATION ERROR: EMPTY JSON CONTENT", JsonDocument.Parse(text).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Decrypt_routes_give_back_the_text_of_files_made_with_their_keys()
    {
        byte[] text = Encoding.GetEncoding("windows-1251").GetBytes("[main]\r\nназва=Київ\r\nport=8104\r\n");
        byte[] saxd = Encrypt("DEFAULT_KEY_PLACEHOLDER", false, text);
        var files = new Dictionary<string, byte[]>
        {
            // decrypt_conf: file id "1" before the data, and the data itself compressed once more
            ["/api/decrypt_conf"] = Encrypt("DECRYPT_KEY_PLACEHOLDER", true, Compressor.Compress(text)),
            ["/api/decrypt_saxd"] = saxd,
            ["/api/decrypt_conf_file"] = Encrypt("OPTIONSDB_KEY_PLACEHOLDER", false, text),
        };

        using var host = StartHostShell();
        foreach (var (route, file) in files)
        {
            var (status, body) = await Post(host, route, file);
            Assert.Equal(200, status);
            Assert.Equal("[main]\r\nназва=Київ\r\nport=8104\r\n", body);
        }

        // another route's key, a flipped byte, a cut file: the code's decryption error
        byte[] flipped = (byte[])saxd.Clone();
        flipped[60] ^= 0xFF;
        foreach (var (route, file) in new[] { ("/api/decrypt_conf_file", saxd), ("/api/decrypt_saxd", flipped), ("/api/decrypt_saxd", saxd[..^1]) })
        {
            var (status, body) = await Post(host, route, file);
            Assert.Equal(200, status);
            Assert.Equal("{\"Result\":\"error\",\"error\":\"Decryption error\"}", body);
        }
        Assert.True(ProgramHost.WaitFor(() => host.Output.Contains("ERROR DECRYPTION: Protector: CRC error") && host.Output.Contains("ERROR DECRYPTION: Protector: wrong data length"), 5000), host.Output);

        var (st, empty) = await Post(host, "/api/decrypt_conf", Array.Empty<byte>());
        Assert.Equal(400, st);
        Assert.Equal("ERROR EMPTY V2 DATA", JsonDocument.Parse(empty).RootElement.GetProperty("error").GetString());
    }

    [Fact]
    public async Task State_route_answers_getstate_with_the_trnid_and_gid_sent()
    {
        using var host = StartHostShell();
        var (status, text) = await Post(host, "/api/state", "{\"trnid\":\"T-9\",\"gid\":\"G-3\"}");
        Assert.Equal(200, status);
        var json = JsonDocument.Parse(text).RootElement;
        Assert.Equal("T-9", json.GetProperty("trnid").GetString());
        Assert.Equal("getstate", json.GetProperty("verb").GetString());
        Assert.Equal("G-3", json.GetProperty("verbattr").GetString());
        Assert.Equal("ok", json.GetProperty("status").GetString());
        Assert.Contains("gid=G-3", json.GetProperty("message").GetString());

        (status, text) = await Post(host, "/api/state", "");
        Assert.Equal(400, status);
        Assert.Equal("EMPTY JSON CONTENT", JsonDocument.Parse(text).RootElement.GetProperty("error").GetString());
    }
}

public class ProtectorFormatTests
{
    static ProtectorFormatTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    [Fact]
    public void Checksum_is_crc16_ccitt_stored_high_byte_first()
    {
        byte[] check = Encoding.ASCII.GetBytes("123456789");
        Assert.Equal(0x29B1, Hash.CountProtectorCRC(check));
        Assert.Equal(0x29B1, Hash.CountProtectorCRC(new MemoryStream(new byte[] { 1, 2 }.Concat(check).ToArray()), 2, 9));

        byte[] framed = check.Concat(new byte[] { 0x29, 0xB1 }).ToArray();
        Assert.True(Hash.CheckCRC(framed));
        Assert.False(Hash.CheckCRC(check.Concat(new byte[] { 0xB1, 0x29 }).ToArray()));
        framed[4] ^= 0x01;
        Assert.False(Hash.CheckCRC(framed));
        Assert.False(Hash.CheckCRC(new byte[] { 0xFF }));
    }

    [Fact]
    public void Compressor_round_trips_as_zlib_and_refuses_other_data()
    {
        byte[] data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("port=8104;", 50)));
        byte[] packed = Compressor.Compress(data);
        Assert.True(packed.Length < data.Length);
        Assert.Equal(0x78, packed[0]);
        Assert.Equal(0, ((packed[0] << 8) | packed[1]) % 31);
        Assert.Equal(data, Compressor.Decompress(packed));
        var ms = new MemoryStream(new byte[] { 9 }.Concat(packed).ToArray()) { Position = 1 };
        Assert.Equal(data, Compressor.Decompress(ms).ToArray());
        Assert.ThrowsAny<InvalidDataException>(() => Compressor.Decompress(data));
    }

    [Fact]
    public void Protector_round_trips_with_the_same_key_only_and_checks_the_file_id()
    {
        byte[] data = Encoding.GetEncoding("windows-1251").GetBytes("ключ=значення\r\n" + new string('x', 40));
        foreach (bool compressed in new[] { true, false })
        {
            byte[] file = HostShellCryptoRouteTests.Encrypt("KEY-1", false, data, compressed);
            Assert.Equal(48 + 2, file.Length - 2 * BitConverter.ToUInt32(file, 8));
            Assert.Equal(705u, BitConverter.ToUInt32(file, 0));
            Assert.Equal(compressed ? 1u : 0u, BitConverter.ToUInt32(file, 12));
            Assert.Equal(data, new Protector { Key = "KEY-1" }.Decryption(file, false));

            var sout = new MemoryStream();
            new Protector { Key = "KEY-1", IsDataCompressed = true }.Decryption(new MemoryStream(file), ref sout, false);
            Assert.Equal(data, sout.ToArray());
        }

        byte[] packed = HostShellCryptoRouteTests.Encrypt("KEY-1", false, data);
        var ex = Assert.Throws<Protector.DataException>(() => new Protector { Key = "KEY-2" }.Decryption(packed, false));
        Assert.Equal("Protector: decompression error", ex.Message);
        byte[] flipped = (byte[])packed.Clone();
        flipped[70] ^= 0x40;
        Assert.Equal("Protector: CRC error", Assert.Throws<Protector.DataException>(() => new Protector { Key = "KEY-1" }.Decryption(flipped, false)).Message);
        Assert.Equal("Protector: wrong data length", Assert.Throws<Protector.DataException>(() => new Protector { Key = "KEY-1" }.Decryption(packed.Concat(new byte[2]).ToArray(), false)).Message);
        Assert.Equal("Protector: wrong data length", Assert.Throws<Protector.DataException>(() => new Protector { Key = "KEY-1" }.Decryption(new byte[49], false)).Message);

        // file id "1" + CRLF travels before the data; a reader with another id decrypts but marks the file not valid
        byte[] withId = HostShellCryptoRouteTests.Encrypt("KEY-1", true, data);
        var same = new Protector { Key = "KEY-1", UseFileId = true, FileId = "1" };
        Assert.Equal(data, same.Decryption(withId, false));
        Assert.True(same.IsValidKeyFile);
        var other = new Protector { Key = "KEY-1", UseFileId = true, FileId = "2" };
        Assert.Equal(data, other.Decryption(withId, false));
        Assert.False(other.IsValidKeyFile);
        var passive = new Protector { Key = "KEY-1", UseFileId = true, FileId = "2", PassiveFileId = true };
        Assert.Equal(data, passive.Decryption(withId, false));
        Assert.True(passive.IsValidKeyFile);
        Assert.Equal("1", passive.FileId);
    }
}

public class MakeGenericHashTests
{
    static readonly byte[] Salt = { 0xDE, 0xAD, 0x01 };

    static string Expect(HashAlgorithm alg, byte[] password, int len)
    {
        string hex = Convert.ToHexString(alg.ComputeHash(Salt.Concat(password).ToArray()));
        return len > 0 && len * 2 < hex.Length ? hex[..(len * 2)] : hex;
    }

    [Fact]
    public void Each_algorithm_hashes_salt_then_password_and_cuts_to_the_length()
    {
        var svc = new CybeBexService(new FenvaNo.Services.IchInterface());
        byte[] utf16 = Encoding.Unicode.GetBytes("pässword"), utf8 = Encoding.UTF8.GetBytes("pässword");

        Assert.Equal(Expect(SHA512.Create(), utf16, 16), svc.MakeGenericHash("SHA-512", "dead01", "pässword", 16, false));
        Assert.Equal(Expect(SHA512.Create(), utf8, 0), svc.MakeGenericHash("2", "DEAD01", "pässword", 0, true));
        Assert.Equal(Expect(SHA256.Create(), utf16, 0), svc.MakeGenericHash("sha-256", "dead01", "pässword", 100, false));
        // any other name is SHA-256 too
        Assert.Equal(Expect(SHA256.Create(), utf8, 8), svc.MakeGenericHash("md5", "DEAD01", "pässword", 8, true));
        Assert.Throws<FormatException>(() => svc.MakeGenericHash("sha-256", "XYZ", "pässword", 8, true));
    }
}
