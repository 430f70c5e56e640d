using System.Collections.Generic;
using System.Linq;

namespace Konverter;

/// <summary>How a set of a postprocessor is laid out on disk.</summary>
public enum PostKind
{
    /// <summary>One program file.</summary>
    Program,
    /// <summary>A KDT set: the stick-on program, the main program it names and the label pictures.</summary>
    Kdt,
}

/// <summary>A postprocessor: its Id and the layout of its sets.</summary>
public sealed record PostInfo(string Id, PostKind Kind);

/// <summary>The postprocessors the machine catalog names.</summary>
public static class PostCatalog
{
    /// <summary>The open postprocessors.</summary>
    public static readonly IReadOnlyList<PostInfo> All = [
        new("KDTDelta", PostKind.Kdt),
        new("NanxingTPA", PostKind.Program),
        new("WeihongLabels", PostKind.Program),
    ];

    /// <summary>The models' own postprocessors (MachineModel.OwnPost).</summary>
    public static readonly IReadOnlyList<PostInfo> Own = [
        new("BeaverOwn", PostKind.Program),
    ];

    /// <summary>Looks in both lists, ignoring letter case; null for an unknown Id.</summary>
    public static PostInfo? Find(string id) =>
        All.Concat(Own).FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
}
