/*
 * Sends a conversion set to a remote service and turns the answer into a RemoteSet. ConvertAsync
 * collects the set file with its layout and context files, hashes each one, zips them and posts
 * the zip together with a JSON request and the key and signature pair. Read then checks the
 * returned zip against its reply.json manifest before any content is accepted. Network, parse and
 * integrity failures come back as a RemoteSet with an Error code instead of an exception. Each
 * result carries Sources, the path and hash pairs that were sent.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace Konverter;

/// <summary>
/// Moves a set over the network: send Basis and context, get Basis back.
/// </summary>
public sealed class ConvertClient
{
    /// <summary>Where it's served; local servers are for tests only.</summary>
    public string Server { get; }
    private readonly HttpClient _http;
    /// <summary>
    /// A 512 MiB cap on the reply. It is checked against the declared Content-Length and also
    /// limits buffering.
    /// </summary>
    private const long MaxReplyBytes = 512L * 1024 * 1024;

    public ConvertClient(string? server = null)
    {
        // A null or blank server falls back to the default address. Any other value is trimmed.
        var uri = string.IsNullOrWhiteSpace(server) ? "https://service.example/cnc-converter/api/" : server.Trim();
        // The trailing slash lets Server + ConvertPath be joined by plain concatenation.
        if (!uri.EndsWith('/')) uri += "/";
        var parsed = new Uri(uri);
        if (parsed.Scheme != Uri.UriSchemeHttps && !parsed.IsLoopback)
            throw new ArgumentException("Адрес службы перевода должен быть https://", nameof(server));
        Server = uri;
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(6) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZALRAREL-Konverter");
    }

    /// <summary>Translates the set on the server. Failure is one RemoteSet with a reason.</summary>
    public async Task<RemoteSet> ConvertAsync(PostInfo post, string machineId,
        string inputRoot, string setFile, ConvertOptions options, ToolSet tools,
        Func<string, bool>? isOurs, (string Key, string Sig) proof, CancellationToken ct = default)
    {
        // This check runs before any file is read. Retry treats "license" as retryable.
        if (proof.Key == "" || proof.Sig == "")
            return new RemoteSet { Error = "license",
                Message = "Нужно войти по аккаунту сайта." };
        // The set file comes first, then the set and context files. Full paths are deduplicated
        // case-insensitively, keeping the first occurrence, so a file listed twice is sent once.
        var files = new[] { setFile }.Concat(SetLayout.SetFiles(post.Kind, setFile))
            .Concat(SetLayout.ContextFiles(post.Kind, setFile))
            .Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var request = new ConvertRequest { Post = post.Id, Machine = machineId,
            Options = options, Tools = tools };
        var sources = new List<(string Path, string Sha256)>();
        var zipped = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var abs in files)
        {
            // The upload name is the path relative to inputRoot with forward slashes. The first
            // unsafe name rejects the whole set before anything is sent.
            var name = Path.GetRelativePath(inputRoot, abs).Replace(Path.DirectorySeparatorChar, '/');
            if (!ConvertProtocol.IsSafePath(name))
                return new RemoteSet { Error = "bad_request",
                    Message = "Имя файла или папки не подходит для перевода: " + name };
            // Size and hash describe the bytes actually read here, and these same bytes are put
            // into the zip.
            var bytes = Path.GetExtension(abs).Equals(".bmp", StringComparison.OrdinalIgnoreCase)
                ? InputFiles.ReadImage(abs)
                : InputFiles.ReadProgramBytes(abs);
            var sha = Sha(bytes);
            // A null isOurs marks every file as not ours.
            request.Files.Add(new UploadFile(name, sha, bytes.Length,
                isOurs?.Invoke(abs) ?? false));
            sources.Add((abs, sha));
            zipped[name] = bytes;
            // The set file is first in the list, so SetFile is filled once its name passes the
            // safety check.
            if (abs.Equals(Path.GetFullPath(setFile), StringComparison.OrdinalIgnoreCase))
                request.SetFile = name;
        }
        byte[] body;
        using (var zipStream = new MemoryStream())
        {
            // leaveOpen keeps the stream usable after the archive is disposed. Disposal writes the
            // zip's central directory, so ToArray must come after it.
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
                foreach (var (name, bytes) in zipped)
                    using (var s = archive.CreateEntry(name, CompressionLevel.Optimal).Open())
                        s.Write(bytes);
            body = zipStream.ToArray();
        }
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(JsonSerializer.Serialize(request, ConvertProtocol.Json)), "request");
        form.Add(new StringContent(proof.Key), "license");
        form.Add(new StringContent(proof.Sig), "sig");
        form.Add(new ByteArrayContent(body), "files", "set.zip");
        try
        {
            using var reply = await _http.PostAsync(Server + ConvertProtocol.ConvertPath, form, ct);
            var type = reply.Content.Headers.ContentType?.MediaType ?? "";
            // Only a declared length over the cap is rejected here. A missing length goes on to
            // the capped buffering below.
            if (reply.Content.Headers.ContentLength is > MaxReplyBytes)
                return Offline(sources);
            // A well-formed problem from the server - show it as is; empty file set so
            // nothing from Basis is touched:
            if (type == "application/json")
            {
                // The JSON branch runs whatever the status code is. A body without a non-empty
                // Error counts as offline.
                var problem = JsonSerializer.Deserialize<ConvertReply>(
                    await reply.Content.ReadAsStringAsync(ct), ConvertProtocol.Json);
                return problem is { Error.Length: > 0 }
                    ? new RemoteSet { Error = problem.Error, Message = problem.Message, Sources = sources }
                    : Offline(sources);
            }
            // Any other non-success status or content type is treated as no connection.
            if (!reply.IsSuccessStatusCode || type != "application/zip") return Offline(sources);
            await reply.Content.LoadIntoBufferAsync(MaxReplyBytes, ct);
            return Read(await reply.Content.ReadAsByteArrayAsync(ct), sources, zipped);
        }
        // A JSON body that doesn't read is no well-formed problem either, so it counts as offline too.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or JsonException
                                  && !ct.IsCancellationRequested)
        {
            // Because of the filter, cancellation through the caller's token is not caught and
            // propagates. A timeout of the HttpClient, with the token untouched, ends up here as
            // offline.
            return Offline(sources);
        }
    }

    /// <summary>
    /// Sources is kept, so the caller can later check whether the inputs changed.
    /// </summary>
    private static RemoteSet Offline(List<(string, string)> sources) => new()
    {
        Error = "offline",
        Message = "Нет связи с сервером перевода — набор переведётся сам, когда связь вернётся. Файлы Базиса не тронуты.",
        Sources = sources
    };

    private static RemoteSet Read(byte[] zipBytes, List<(string Path, string Sha256)> sources,
        Dictionary<string, byte[]> sent)
    {
        // One shared failure value, returned by every rejection below.
        var bad = new RemoteSet
        {
            Error = "failed",
            Message = "Ответ сервера перевода пришёл повреждённым — набор не переведён, файлы Базиса не тронуты.",
            Sources = sources
        };
        try
        {
            using var archive = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read);
            var replyEntry = archive.GetEntry("reply.json");
            // Rejects a missing reply.json or one whose declared uncompressed size is over 16 MiB.
            if (replyEntry is not { Length: <= 16 * 1024 * 1024 }) return bad;
            ConvertReply? reply;
            using (var stream = replyEntry.Open())
                reply = JsonSerializer.Deserialize<ConvertReply>(stream, ConvertProtocol.Json);
            // The zip must hold exactly reply.json plus one entry per listed file. For example, 3
            // files mean 4 entries, and any extra entry fails.
            if (reply is not { Version: ConvertProtocol.Version } || archive.Entries.Count != reply.Files.Count + 1)
                return bad;
            var contentByHash = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in reply.Files)
            {
                // The dictionary is keyed by entry name and ignores case, so names such as "A.nc"
                // and "a.nc" count as duplicates.
                if (!ConvertProtocol.IsSafeName(entry.Name) || contentByHash.ContainsKey(entry.Name)) return bad;
                var zipEntry = archive.GetEntry("out/" + entry.Name);
                // Each file must sit under "out/" with the declared length.
                if (zipEntry is null || zipEntry.Length != entry.Size) return bad;
                byte[] content;
                using (var memory = new MemoryStream())
                {
                    using (var stream = zipEntry.Open()) stream.CopyTo(memory);
                    content = memory.ToArray();
                }
                // The length and hash of the actual content are checked again. Sha gives lowercase
                // hex and the comparison is ordinal, so a hash in uppercase fails.
                if (content.Length != entry.Size || Sha(content) != entry.Sha256) return bad;
                contentByHash[entry.Name] = content;
            }
            var result = new SetResult { Panel = reply.Panel };
            result.Plan.AddRange(reply.Plan);
            result.Notes.AddRange(reply.Notes);
            result.Warnings.AddRange(reply.Warnings);
            result.Problems.AddRange(reply.Problems);
            result.Written.AddRange(reply.Files.Select(f => f.Name));
            // Label bytes are looked up by their hash among the returned and the sent files;
            // an unknown hash yields an empty Data.
            var knownByHash = contentByHash.Values.Concat(sent.Values)
                .GroupBy(Sha).ToDictionary(g => g.Key, g => g.First());
            foreach (var label in reply.Labels)
                result.Labels.Add((label.Name,
                    knownByHash.TryGetValue(label.Sha256, out var bytes) ? bytes : [],
                    label.Rotated, label.Flipped));
            // Error stays empty, which marks success.
            return new RemoteSet { Result = result, Files = contentByHash, Sources = sources };
        }
        catch (Exception e) when (e is InvalidDataException or JsonException or IOException or NotSupportedException)
        {
            return bad;
        }
    }

    /// <summary>
    /// Gives 64 lowercase hex characters, the form used by every hash comparison in this client.
    /// </summary>
    internal static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
