namespace Konverter;

/// <summary>What travels with a set file, by the layout of its postprocessor.</summary>
public static class SetLayout
{
    /// <summary>Programs of the set besides the set file: for a KDT set, the main program the stick-on program names.</summary>
    public static IEnumerable<string> SetFiles(PostKind kind, string setFile) =>
        kind == PostKind.Kdt && Stick(setFile) is { MainProgram: { } main }
            ? Existing(setFile, [main], ".nc")
            : [];

    /// <summary>Files the service reads beside the programs: for a KDT set, the label pictures.</summary>
    public static IEnumerable<string> ContextFiles(PostKind kind, string setFile) =>
        kind == PostKind.Kdt
            ? Existing(setFile, Stick(setFile).Labels.Select(l => l.Bmp), ".bmp")
            : [];

    private static LabelProgram Stick(string setFile) => LabelProgram.Parse(File.ReadAllText(setFile));

    // Names resolve in the set file's folder; those that don't are left out.
    private static List<string> Existing(string setFile, IEnumerable<string> names, string extension)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(setFile))!;
        var found = new List<string>();
        foreach (var name in names)
            if (KdtPaths.TryExisting(dir, name, extension, out var path))
                found.Add(path);
        return found;
    }
}

/// <summary>Reads the files of a set exactly as they are on disk.</summary>
public static class InputFiles
{
    public static byte[] ReadProgramBytes(string path) => File.ReadAllBytes(path);
    public static byte[] ReadImage(string path) => File.ReadAllBytes(path);
}
