/*
 * Exercises ConvertClient against a local Listener. One test lays out a KDT set on disk and checks
 * the multipart upload and how the zipped reply is taken apart and matched to local files. The
 * other test feeds malformed or failed replies and checks that each maps to an error code and
 * yields no files. Parts decodes the upload, and Zip builds reply archives with or without
 * reply.json.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Konverter;

public class ConvertTests
{
    /// <summary>
    /// Each call makes a new unique folder that is not removed; LicenseTests and RulesTests use it
    /// too.
    /// </summary>
    internal static string Temp() => Directory.CreateTempSubdirectory("konverter-").FullName;
    /// <summary>
    /// Lowercase hex SHA-256, the same form the request and reply carry in their Sha256 fields.
    /// </summary>
    internal static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Splits a multipart body by the boundary named in its content type and keys each section by
    /// its form-field name, so a repeated name keeps the last section.
    /// </summary>
    private static Dictionary<string, byte[]> Parts(string type, byte[] body)
    {
        var boundary = MediaTypeHeaderValue.Parse(type).Boundary.ToString().Trim('"');
        var reader = new MultipartReader(boundary, new MemoryStream(body));
        var parts = new Dictionary<string, byte[]>();
        while (reader.ReadNextSectionAsync().Result is { } section)
        {
            var name = ContentDispositionHeaderValue.Parse(section.ContentDisposition).Name.ToString().Trim('"');
            using var data = new MemoryStream();
            section.Body.CopyTo(data);
            parts[name] = data.ToArray();
        }
        return parts;
    }

    /// <summary>
    /// A null reply leaves out reply.json so that an archive without it can be tested; entries are
    /// written in the order given.
    /// </summary>
    private static byte[] Zip(ConvertReply? reply, params (string Name, byte[] Data)[] entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            if (reply is not null)
                using (var s = zip.CreateEntry("reply.json").Open())
                    JsonSerializer.Serialize(s, reply, ConvertProtocol.Json);
            foreach (var (name, data) in entries)
                using (var s = zip.CreateEntry(name).Open())
                    s.Write(data);
        }
        return stream.ToArray();
    }

    [Fact]
    public async Task KdtSetGoesUpAndComesBack()
    {
        var dir = Temp();
        var stick = Path.Combine(dir, "stick.nc");
        // The stick program names "main.nc" while the disk has "Main.nc", so the main program is
        // found without regard to case and is sent under its on-disk name. It also names two label
        // pictures, a.bmp and b.bmp.
        File.WriteAllText(stick, "MSG \"main.nc\"\r\nMSG \"a.bmp\"\r\nG0 X10 Y20\r\nMSG \"b.bmp\"\r\nG0 X1 Y2 R90\r\n");
        File.WriteAllText(Path.Combine(dir, "Main.nc"), "G0 X0\r\n");
        File.WriteAllBytes(Path.Combine(dir, "a.bmp"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(dir, "b.bmp"), [4, 5]);
        byte[] converted = "G0 X0 converted"u8.ToArray();
        Dictionary<string, byte[]> parts = [];
        using var server = new Listener((path, type, body) =>
        {
            parts = Parts(type, body);
            // The reply names only a.bmp as a label, although both pictures are sent.
            var reply = new ConvertReply
            {
                Plan = ["Main.nc"],
                Files = [new("Main.nc", Sha(converted), converted.Length)],
                Labels = [new("a.bmp", Sha([1, 2, 3]), true, false)],
            };
            return (200, "application/zip", Zip(reply, ("out/Main.nc", converted)));
        });

        var set = await new ConvertClient(server.Url).ConvertAsync(PostCatalog.Find("KDTDelta")!, "kdt-kn-2710dl-label",
            dir, stick, new ConvertOptions(), new ToolSet { [1] = 6 }, null, ("key", "sig"));

        Assert.Equal("", set.Error);
        var sent = JsonSerializer.Deserialize<ConvertRequest>(parts["request"], ConvertProtocol.Json)!;
        var zipped = new ZipArchive(new MemoryStream(parts["files"])).Entries
            .ToDictionary(e => e.FullName, e => { using var m = new MemoryStream(); e.Open().CopyTo(m); return m.ToArray(); });
        // The tool entry {1: 6} reaches the request unchanged as 6.0.
        Assert.Equal(("stick.nc", "KDTDelta", 6.0), (sent.SetFile, sent.Post, sent.Tools![1]));
        // The upload order is the set file, then the main program, then the pictures in the order
        // the stick program names them.
        Assert.Equal(["stick.nc", "Main.nc", "a.bmp", "b.bmp"], sent.Files.Select(f => f.Path));
        // Each listed hash must match the bytes actually zipped under that path.
        Assert.All(sent.Files, f => Assert.Equal(Sha(zipped[f.Path]), f.Sha256));
        Assert.Equal("key", Encoding.UTF8.GetString(parts["license"]));
        // Returned files are keyed by their bare name, without the "out/" prefix of the archive
        // entry.
        Assert.Equal(converted, set.Files["Main.nc"]);
        Assert.Equal(["Main.nc"], set.Result.Written);
        var label = Assert.Single(set.Result.Labels);
        // The reply carries no picture bytes, so the label's data comes from the local a.bmp,
        // matched by name.
        Assert.Equal([1, 2, 3], label.Data);
        Assert.True(label.Rotated);
        Assert.True(set.SourcesUnchanged());
        // b.bmp was sent but is not named in the reply; changing it still makes SourcesUnchanged
        // false.
        File.WriteAllBytes(Path.Combine(dir, "b.bmp"), [9]);
        Assert.False(set.SourcesUnchanged());
    }

    [Fact]
    public async Task BadRepliesAreRefused()
    {
        var dir = Temp();
        var program = Path.Combine(dir, "one.nc");
        File.WriteAllText(program, "G0 X0\n");
        byte[] data = [7, 7];
        // The defaults describe data exactly (two bytes and its hash), so each case breaks one
        // thing at a time.
        ResultFile File1(string name = "x.nc", long size = 2, string? sha = null) => new(name, sha ?? Sha(data), size);
        // Archive defects map to "failed"; a JSON problem body passes its own Error through
        // ("busy"); wrong content, unreadable JSON and failing statuses map to "offline".
        var cases = new (string Why, int Status, string Type, byte[] Body, string Error)[]
        {
            ("no reply.json", 200, "application/zip", Zip(null, ("out/x.nc", data)), "failed"),
            ("extra entry", 200, "application/zip", Zip(new() { Files = [File1()] }, ("out/x.nc", data), ("out/y.nc", data)), "failed"),
            ("size", 200, "application/zip", Zip(new() { Files = [File1(size: 3)] }, ("out/x.nc", data)), "failed"),
            ("hash", 200, "application/zip", Zip(new() { Files = [File1(sha: Sha([1]))] }, ("out/x.nc", data)), "failed"),
            ("unsafe name", 200, "application/zip", Zip(new() { Files = [File1("../x.nc")] }, ("out/../x.nc", data)), "failed"),
            ("repeated name", 200, "application/zip", Zip(new() { Files = [File1(), File1()] }, ("out/x.nc", data), ("out/x.nc", data)), "failed"),
            ("not a zip", 200, "application/zip", [1, 2, 3], "failed"),
            ("problem", 400, "application/json", """{"Error":"busy","Message":"Очередь"}"""u8.ToArray(), "busy"),
            ("not json or zip", 200, "text/html", "<html>"u8.ToArray(), "offline"),
            ("broken json", 502, "application/json", "<html>"u8.ToArray(), "offline"),
            ("failed status", 500, "application/zip", Zip(new()), "offline"),
        };
        // The handler reads this variable on every request, so setting it before each send chooses
        // the reply.
        var answer = cases[0];
        var calls = 0;
        using var server = new Listener((_, _, _) => { calls++; return (answer.Status, answer.Type, answer.Body); });
        var client = new ConvertClient(server.Url);
        Task<RemoteSet> Send((string, string) proof) => client.ConvertAsync(PostCatalog.Find("NanxingTPA")!, "nanxing-tpa",
            dir, program, new ConvertOptions(), new ToolSet(), null, proof);
        foreach (var c in cases)
        {
            answer = c;
            var set = await Send(("key", "sig"));
            Assert.True(c.Error == set.Error, c.Why);
            // No failing case may yield files, not even the cases whose archive holds valid
            // entries.
            Assert.Empty(set.Files);
        }
        answer = cases.Single(c => c.Error == "busy");
        Assert.Equal("Очередь", (await Send(("key", "sig"))).Message);

        var unsigned = await Send(("", ""));
        // The call count is the number of cases plus the extra "busy" send, which shows the
        // unsigned attempt made no request.
        Assert.Equal(("license", cases.Length + 1), (unsigned.Error, calls));
    }
}
