/*
 * Defines the /convert exchange that the server and the add-in agree on: the endpoint names,
 * license timing, size limits, the JSON settings and the request and reply models. Uploaded paths
 * pass IsSafePath over the upload extensions. Result names pass the same component checks, with
 * .tcn also allowed, a slash refused and a 200-character cap.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Konverter;

// Everything about the converter that is the same on the server and in the
// add-in: the endpoint, the program/license names, the limits.
public static class ConvertProtocol
{
    // The wire format of /convert.
    public const int Version = 1;

    // The program name the licensing uses.
    public const string LicenseProgram = "konverter";

    public const string DefaultServer = "https://cnc.example/cnc-converter/api/";
    public const string ConvertPath = "convert";
    public const string HealthPath = "health";

    // A license is valid for a day without a re-check.
    public static readonly TimeSpan LicenseFresh = TimeSpan.FromHours(24);
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(10);

    public const int MaxFiles = 400;
    /// <summary>
    /// 64 MiB is 67,108,864 bytes. The set limit is four such files, and the request limit leaves
    /// 44 MiB above the set limit.
    /// </summary>
    public const long MaxFileBytes = 64L * 1024 * 1024;
    public const long MaxSetBytes = 256L * 1024 * 1024;
    public const long MaxRequestBytes = 300L * 1024 * 1024;
    public const int MaxJsonBytes = 1024 * 1024;

    public static readonly string[] Extensions = [".nc", ".cyc", ".xml", ".bmp"];
    /// <summary>
    /// Results accept every upload extension plus .tcn; the spread copies Extensions once, when the
    /// class is initialized.
    /// </summary>
    public static readonly string[] ResultExtensions = [.. Extensions, ".tcn"];

    public static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        MaxDepth = 64,
    };

    public static bool IsSafePath(string path) => IsSafePath(path, Extensions);

    // A result file name: a single component, never a path.
    public static bool IsSafeName(string name) => !string.IsNullOrEmpty(name) && name.Length <= 200
        && !name.Contains('/') && IsSafePath(name, ResultExtensions);

    /// <summary>
    /// A path has at most 8 slash-separated components, each non-empty, not . or .., without
    /// surrounding spaces, a trailing dot, control characters or reserved characters, and the last
    /// one's extension must be listed, ignoring case. "a/b.NC" passes; "a//b.nc" fails on the empty
    /// component.
    /// </summary>
    private static bool IsSafePath(string path, string[] extensions) => !string.IsNullOrEmpty(path) && path.Length <= MaxFiles
        && !path.Contains('\\') && !path.StartsWith('/') && !path.EndsWith('/')
        && path.Split('/').Length <= 8
        && path.Split('/').All(f => f is not "" and not "." and not ".."
            && f.Trim() == f && !f.EndsWith('.')
            && !f.Any(c => char.IsControl(c) || "<>:\"|?*".Contains(c)))
        && extensions.Contains(Path.GetExtension(path.Split('/')[^1]), StringComparer.OrdinalIgnoreCase);
}

public sealed record UploadFile(string Path, string Sha256, long Size, bool Ours);

// One wire model, shared by the server and the add-in.
public sealed class ConvertRequest
{
    /// <summary>
    /// A new request states the version this side speaks unless it is overwritten.
    /// </summary>
    public int Version { get; set; } = ConvertProtocol.Version;
    public string Post { get; set; } = "";
    public string Machine { get; set; } = "";
    public ToolSet? Tools { get; set; }
    public string SetFile { get; set; } = "";
    public ConvertOptions Options { get; set; } = new();
    public List<UploadFile> Files { get; set; } = [];
}

public sealed record LabelOut(string Name, string Sha256, bool Rotated, bool Flipped);
public sealed record ResultFile(string Name, string Sha256, long Size);

public sealed class ConvertReply
{
    public int Version { get; set; } = ConvertProtocol.Version;
    /// <summary>
    /// Empty strings rather than null mark absence, so these fields are always present when
    /// serialized.
    /// </summary>
    public string Error { get; set; } = "";
    public string Message { get; set; } = "";
    public List<string> Plan { get; set; } = [];
    public List<string> Notes { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> Problems { get; set; } = [];
    public List<LabelOut> Labels { get; set; } = [];
    public List<ResultFile> Files { get; set; } = [];
    public Panel? Panel { get; set; }
}
