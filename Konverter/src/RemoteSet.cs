namespace Konverter;

/// <summary>
/// Server answer for moving a set. Error is empty on success, "offline" when no connection
/// (retry later), otherwise a real problem to show to the user.
/// </summary>
public sealed class RemoteSet
{
    public string Error { get; init; } = "";
    public string Message { get; init; } = "";
    public SetResult Result { get; init; } = new();
    public IReadOnlyDictionary<string, byte[]> Files { get; init; } = new Dictionary<string, byte[]>();
    /// <summary>Sources sent with the original conversion, so an untouched set can be checked before translating it back.</summary>
    public IReadOnlyList<(string Path, string Sha256)> Sources { get; init; } = [];
    /// <summary>
    /// Offline, busy and license replies count as retryable; any other non-empty Error, such as
    /// "failed" or "bad_request", does not.
    /// </summary>
    public bool Retry => Error is "offline" or "busy" or "license";

    /// <summary>True when nothing on disk changed since the conversion that produced Sources.</summary>
    public bool SourcesUnchanged()
    {
        // A file that cannot be read counts as changed rather than throwing to the caller.
        try
        {
            // Any missing file or changed hash makes the whole set count as changed; an empty
            // Sources list yields true.
            return Sources.All(s => File.Exists(s.Path) && ConvertClient.Sha(File.ReadAllBytes(s.Path)) == s.Sha256);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
