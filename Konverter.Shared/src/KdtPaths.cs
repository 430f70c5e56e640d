using System.IO;
using System.Linq;

namespace Konverter;

// File names that came out of an image header and a program are exactly where
// a "simple" Combine is a path traversal, so every name is checked before it
// is joined with anything.
public static class KdtPaths
{
    // Names are compared and matched without regard to letter case.
    private static readonly StringComparison Cmp = StringComparison.OrdinalIgnoreCase;
    public static readonly EnumerationOptions AnyCase = new() { MatchCasing = MatchCasing.CaseInsensitive };

    private static readonly char[] Invalid =
        [.. "<>:\"/\\|?*", .. Enumerable.Range(0, 32).Select(c => (char)c)];

    public static bool IsSafeName(string? name, string extension)
    {
        // Rooted names such as "C:x.bmp" or "/x.bmp" would make Combine drop the folder.
        if (string.IsNullOrWhiteSpace(name) || Path.IsPathRooted(name)) return false;
        // A name with any directory part differs from its GetFileName, so "a\b.bmp" fails on
        // Windows as well.
        if (!string.Equals(name, Path.GetFileName(name), StringComparison.Ordinal)) return false;
        if (name is "." or "..") return false;
        if (name.IndexOfAny(Invalid) >= 0) return false;
        return Path.GetExtension(name).Equals(extension, Cmp);
    }

    // A file that may or may not exist — outputs have not been written yet when
    // the plan is checked.
    public static bool TryResolve(string dir, string name, string extension, out string path)
    {
        path = "";
        if (!IsSafeName(name, extension)) return false;
        var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(root, name));
        // The parent folder of the resolved path must equal the root itself, not just start with
        // it, so "dir2" never passes for "dir".
        if (!string.Equals(Path.GetDirectoryName(full)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            root, Cmp)) return false;
        path = full;
        return true;
    }

    public static bool TryExisting(string dir, string name, string extension, out string path)
    {
        if (!TryResolve(dir, name, extension, out path)) return false;
        // Take the spelling the file actually has on disk.
        var real = Find(Path.GetDirectoryName(path), Path.GetFileName(path));
        if (real is null) return false;
        path = real;
        // The file must be a plain file where it is claimed, not a link to one
        // elsewhere.
        try
        {
            // Reparse points are refused, so a link placed in the folder cannot point the read at
            // a file elsewhere.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    // Returns the real path, or null when the name does not resolve unambiguously.
    public static string? Find(string dir, string name)
    {
        var direct = Path.Combine(dir, name);
        // On Windows, and whenever the spelling already names a file: the file
        // system itself names it.
        if (File.Exists(direct) || OperatingSystem.IsWindows())
            return File.Exists(direct) ? direct : null;
        // Otherwise look for a single file whose name differs only in letter case.
        try { return Directory.GetFiles(dir, name, AnyCase) is [var only] ? only : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
