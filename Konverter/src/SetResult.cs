namespace Konverter;

/// <summary>What the service made of a set: the plan, its remarks, the files written and the labels.</summary>
public sealed class SetResult
{
    public Panel? Panel { get; init; }
    public List<string> Plan { get; } = [];
    public List<string> Notes { get; } = [];
    public List<string> Warnings { get; } = [];
    public List<string> Problems { get; } = [];
    public List<string> Written { get; } = [];
    public List<(string Name, byte[] Data, bool Rotated, bool Flipped)> Labels { get; } = [];
}
