/*
 * Tests Updater against a local Listener and manifests signed with RSA keys made inside each test.
 * A feed manifest is the base64 of serialized JSON bytes plus a PKCS#1 SHA-256 signature over
 * exactly those bytes. The tests follow the update path from CheckAsync through DownloadAsync to
 * ApplyFrom. They also check the refusals at each step: wrong key, other program name, bad size,
 * bad hash, and a version that is not newer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Konverter;

public class UpdaterTests
{
    /// <summary>
    /// Payload the servers hand out as the new program; its length and hash are the defaults placed
    /// in each manifest.
    /// </summary>
    private static readonly byte[] Exe = "new program"u8.ToArray();

    // A feed manifest signed with a key made in the test; its public half goes to Updater.
    private static string Manifest(RSA key, string url = "http://127.0.0.1/app.exe", string program = "konverter",
        string version = "99.0.0", long? size = null, string? sha = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["program"] = program, ["version"] = version, ["url"] = url,
            ["size"] = size ?? Exe.Length, ["sha256"] = sha ?? ConvertTests.Sha(Exe),
        });
        // Signing the serialized bytes, rather than re-serializing later, means any change to the
        // base64 payload breaks the signature.
        var sig = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return JsonSerializer.Serialize(new { manifest = Convert.ToBase64String(payload), sig = Convert.ToBase64String(sig) });
    }

    /// <summary>
    /// Makes a fresh directory with a Konverter.exe holding "old program", standing in for the
    /// installed copy that ApplyFrom replaces.
    /// </summary>
    private static (string Dir, string Cur) Installed()
    {
        var dir = ConvertTests.Temp();
        var cur = Path.Combine(dir, "Konverter.exe");
        File.WriteAllText(cur, "old program");
        return (dir, cur);
    }

    [Fact]
    public async Task UpdateIsCheckedDownloadedAndPutInPlace()
    {
        using var key = RSA.Create(2048);
        // The feed starts empty because the manifest needs server.Url. The lambda captures the
        // variable, so requests see the value assigned after the server exists.
        var feed = "";
        using var server = new Listener((path, _, _) => path.StartsWith("/latest.json")
            ? (200, "application/json", Encoding.UTF8.GetBytes(feed))
            : (200, "application/octet-stream", Exe));
        feed = Manifest(key, server.Url + "app.exe");
        var (dir, cur) = Installed();
        var updater = new Updater(server.Url + "latest.json", Path.Combine(dir, "updates"), key.ExportSubjectPublicKeyInfoPem());

        var update = await updater.CheckAsync();
        Assert.Equal(new Version(99, 0, 0), update!.Version);
        var file = await updater.DownloadAsync(update);
        // Exit code 0 means applied. The running version 1.0.0 is older than the manifest's
        // 99.0.0, so the update is accepted.
        Assert.Equal(0, Updater.ApplyFrom(cur, file, update.Raw, key.ExportSubjectPublicKeyInfoPem(), new Version(1, 0, 0)));

        Assert.Equal(Exe, File.ReadAllBytes(cur));
        // The replaced program stays beside the new one as a single Konverter.exe.*.old file with
        // the old content.
        Assert.Equal("old program", File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "Konverter.exe.*.old"))));
    }

    [Fact]
    public void ParseRefusesBadSignatureOtherProgramAndSize()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var updater = new Updater("", ConvertTests.Temp(), key.ExportSubjectPublicKeyInfoPem());

        Assert.NotNull(updater.Parse(Manifest(key)));
        Assert.Null(updater.Parse(Manifest(other)));
        Assert.Null(updater.Parse(Manifest(key, program: "other")));
        // Both a size of zero and 1073741825 bytes, one past 2^30, must be refused.
        Assert.Null(updater.Parse(Manifest(key, size: 0)));
        Assert.Null(updater.Parse(Manifest(key, size: (1L << 30) + 1)));
    }

    [Fact]
    public async Task DownloadRefusesWrongSizeOrHash()
    {
        using var key = RSA.Create(2048);
        using var server = new Listener((_, _, _) => (200, "application/octet-stream", Exe));
        var dir = ConvertTests.Temp();
        var updater = new Updater("", dir, key.ExportSubjectPublicKeyInfoPem());

        var longer = updater.Parse(Manifest(key, server.Url + "app.exe", size: Exe.Length + 1))!;
        // The manifest claims one byte more than the server sends, so the download fails with a
        // size message.
        Assert.Contains("размер", (await Assert.ThrowsAsync<IOException>(() => updater.DownloadAsync(longer))).Message);
        var altered = updater.Parse(Manifest(key, server.Url + "app.exe", sha: ConvertTests.Sha([1])))!;
        Assert.Contains("контрольная сумма", (await Assert.ThrowsAsync<IOException>(() => updater.DownloadAsync(altered))).Message);
        // Neither failed download may leave a file behind in the updates directory.
        Assert.Empty(Directory.GetFiles(dir));
    }

    [Fact]
    public void ApplyFromRefusesUnsignedAlteredAndOlder()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var (dir, cur) = Installed();
        var newExe = Path.Combine(dir, "download.exe");
        File.WriteAllBytes(newExe, Exe);

        Assert.Equal(2, Updater.ApplyFrom(cur, newExe, Manifest(other), pem, new Version(1, 0, 0)));
        // The same version as the running one gives code 3, not an update.
        Assert.Equal(3, Updater.ApplyFrom(cur, newExe, Manifest(key), pem, new Version(99, 0, 0)));
        // One changed character makes the file's hash differ from the signed sha256, so ApplyFrom
        // returns 2.
        File.WriteAllText(newExe, "new progran");
        Assert.Equal(2, Updater.ApplyFrom(cur, newExe, Manifest(key), pem, new Version(1, 0, 0)));
        Assert.Equal("old program", File.ReadAllText(cur));
        // After the three refusals, only the original program and the download remain, with no
        // .old backup created.
        Assert.Equal(new[] { cur, newExe }.Order(), Directory.GetFiles(dir).Order());
    }
}
