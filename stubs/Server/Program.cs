// Stand-in for the servers Konverter talks to, which can't be had here; one program on
// 127.0.0.1 (--urls):
// - the licence site: always refuses, and makes no key, token or licence;
// - the conversion service: checks the upload and computes a plain result from what was sent,
//   not the real conversion;
// - the update feed: serves the files of the folder given as --feed DIR.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Konverter;
using Microsoft.Extensions.FileProviders;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/index.php", (HttpRequest req) =>
    req.Query["route"].ToString() switch
    {
        "extension/module/zalrarel_license/login" or "extension/module/zalrarel_license/refresh" => Results.Json(new Dictionary<string, object>
        {
            ["ok"] = false,
            ["error"] = "no_subscription",
            ["message"] = "Подписка не найдена — оформите её на сайте.",
            ["buy_url"] = $"{req.Scheme}://{req.Host}/subscription",
        }),
        "extension/module/zalrarel_license/logout" => Results.Json(new Dictionary<string, object> { ["ok"] = true }),
        _ => Results.NotFound(),
    });

app.MapPost("/" + ConvertProtocol.ConvertPath, async (HttpRequest req) =>
{
    var form = await req.ReadFormAsync();
    if (form["license"].ToString() == "" || form["sig"].ToString() == "")
        return Problem("license", "Нужно войти по аккаунту сайта.");
    var request = JsonSerializer.Deserialize<ConvertRequest>(form["request"].ToString(), ConvertProtocol.Json);
    var upload = form.Files["files"];
    if (request is null || upload is null) return Problem("bad_request", "Нет запроса или файлов набора.");
    var sent = new Dictionary<string, byte[]>();
    using (var zip = new ZipArchive(upload.OpenReadStream(), ZipArchiveMode.Read))
        foreach (var entry in zip.Entries)
        {
            using var memory = new MemoryStream();
            using (var s = entry.Open()) s.CopyTo(memory);
            sent[entry.FullName] = memory.ToArray();
        }
    var post = PostCatalog.Find(request.Post);
    if (post is null) return Problem("bad_request", "Неизвестный постпроцессор: " + request.Post);
    if (request.Files.Count != sent.Count || request.Files.Any(f => !ConvertProtocol.IsSafePath(f.Path)
            || !sent.TryGetValue(f.Path, out var bytes) || bytes.Length != f.Size || Sha(bytes) != f.Sha256))
        return Problem("bad_request", "Файлы набора не совпадают со списком.");
    if (request.Files.All(f => f.Path != request.SetFile))
        return Problem("bad_request", "Файла набора нет среди отправленных: " + request.SetFile);

    var on = OptionCatalog.All.Where(o => request.Options.IsOn(o.Id)).Select(o => o.Id).ToList();
    var header = $"// {post.Id} · {request.Machine} · опции: {(on.Count > 0 ? string.Join(", ", on) : "нет")}";
    var reply = new ConvertReply();
    var outFiles = new Dictionary<string, byte[]>();
    foreach (var f in request.Files)
    {
        var name = f.Path.Split('/')[^1];
        if (Path.GetExtension(name).Equals(".bmp", StringComparison.OrdinalIgnoreCase))
        {
            reply.Labels.Add(new LabelOut(name, f.Sha256, false, false));
            continue;
        }
        // A name met twice in other folders comes back once.
        if (outFiles.ContainsKey(name)) continue;
        var text = sent[f.Path];
        var newline = Encoding.UTF8.GetString(text).Contains("\r\n") ? "\r\n" : "\n";
        outFiles[name] = [.. Encoding.UTF8.GetBytes(header + newline), .. text];
        reply.Plan.Add($"{f.Path} → {name}: {post.Id}, {request.Machine}");
    }
    reply.Files.AddRange(outFiles.Select(o => new ResultFile(o.Key, Sha(o.Value), o.Value.Length)));

    using var result = new MemoryStream();
    using (var zip = new ZipArchive(result, ZipArchiveMode.Create, leaveOpen: true))
    {
        using (var s = zip.CreateEntry("reply.json").Open())
            JsonSerializer.Serialize(s, reply, ConvertProtocol.Json);
        foreach (var (name, bytes) in outFiles)
            using (var s = zip.CreateEntry("out/" + name).Open())
                s.Write(bytes);
    }
    return Results.File(result.ToArray(), "application/zip");
});

if (app.Configuration["feed"] is { Length: > 0 } feed)
    app.UseStaticFiles(new StaticFileOptions
    {
        FileProvider = new PhysicalFileProvider(Path.GetFullPath(feed)),
        RequestPath = "/feed",
        ServeUnknownFileTypes = true,
    });

app.Run();

static IResult Problem(string error, string message) =>
    Results.Json(new ConvertReply { Error = error, Message = message }, ConvertProtocol.Json);

static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
