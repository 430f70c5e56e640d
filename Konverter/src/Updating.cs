namespace Konverter;

/// <summary>Update manifest.</summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// Required members must be set when the manifest is built; Size, Notes and Date may be left at
    /// their defaults.
    /// </summary>
    public required Version Version { get; init; }
    public required string Url { get; init; }
    public long Size { get; init; }
    public required string Sha256 { get; init; }
    public string Notes { get; init; } = "";
    public string Date { get; init; } = "";
    /// <summary>The whole manifest as text.</summary>
    public string Raw { get; init; } = "";
}

/// <summary>The user did not grant Windows permission to replace the program, so no update took place.</summary>
public sealed class UpdateDeclinedException : Exception
{
    /// <summary>
    /// Thrown when the elevation prompt is refused, so callers can tell a refusal from a failed
    /// update.
    /// </summary>
    public UpdateDeclinedException() : base("Обновление отменено: без разрешения Windows программа не может заменить себя в Program Files") { }
}
