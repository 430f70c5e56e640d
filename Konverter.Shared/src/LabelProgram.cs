using System.Globalization;
using System.Text.RegularExpressions;

namespace Konverter;

// The stick-on program: an operator program of the machine (it has MSG "Name.bmp")
// that tells where to stick each label. Each picture's MSG is followed by the
// line with the label's point; a MSG without ".bmp" names the main program.
public sealed record LabelItem(string Bmp, double X, double Y, double R, int Line, int PosLine);

public sealed class LabelProgram
{
    public string? MainProgram { get; private set; }
    public List<LabelItem> Labels { get; } = [];
    public List<string> Problems { get; } = [];

    private static readonly Regex Msg = new(@"^\s*MSG\s*""([^""]+)""", RegexOptions.IgnoreCase);
    private static readonly Regex Word = new(@"([XYR])\s*([-+]?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);

    public static LabelProgram Parse(string text)
    {
        var program = new LabelProgram();
        // Removing "\r" first lets CRLF and LF files split into the same line numbers.
        var lines = text.Replace("\r", "").Split('\n');
        string? bmp = null;
        var bmpLine = 0;

        for (var i = 0; i < lines.Length; i++)
        {
            // Text after "//" is a comment, so a MSG or coordinate there is ignored.
            var code = lines[i].Split("//")[0];
            var m = Msg.Match(code);
            if (m.Success)
            {
                // A new MSG while a picture still waits means that picture never got its point
                // line.
                if (bmp is not null)
                    program.Problems.Add($"Строка {bmpLine}: у картинки «{bmp}» нет строки с точкой наклейки");
                var name = m.Groups[1].Value;
                if (name.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    // The name comes out of the program text and is later joined
                    // with the KDT folder — "..\..\x.bmp" would take the label
                    // out of the project and read a file anywhere on the disk.
                    if (!KdtPaths.IsSafeName(name, ".bmp"))
                        program.Problems.Add($"Строка {i + 1}: недопустимое имя картинки «{name}»");
                    // An unsafe picture name leaves nothing pending, so its point line is skipped
                    // rather than attached to it.
                    bmp = KdtPaths.IsSafeName(name, ".bmp") ? name : null;
                    bmpLine = i + 1;
                }
                else
                {
                    // The name of the main program is joined to the KDT folder exactly
                    // like a drawing's, so a traversal here is rejected. A rejected name
                    // counts as no main program at all.
                    if (!KdtPaths.IsSafeName(name, ".nc"))
                        program.Problems.Add($"Строка {i + 1}: недопустимое имя основной УП «{name}»");
                    else
                        program.MainProgram = name;
                    // so the next point is not taken as this MSG's
                    bmp = null;
                }
                continue;
            }

            // Blank lines between a MSG and its point do not consume the pending picture.
            if (bmp is null || string.IsNullOrWhiteSpace(code)) continue;
            // The first non-blank line after a MSG is its point even with no X, Y or R; missing
            // words stay 0.
            double x = 0, y = 0, r = 0;
            foreach (Match w in Word.Matches(code))
            {
                // The regex allows only digits, an optional sign and one dot, so the invariant
                // parse cannot fail; "X-12.5" gives -12.5.
                var v = double.Parse(w.Groups[2].Value, CultureInfo.InvariantCulture);
                switch (char.ToUpperInvariant(w.Groups[1].Value[0]))
                {
                    case 'X': x = v; break;
                    case 'Y': y = v; break;
                    // The pattern only captures X, Y or R, so the default case is R.
                    default: r = v; break;
                }
            }
            program.Labels.Add(new LabelItem(bmp, x, y, r, bmpLine, i + 1));
            bmp = null;
        }
        // A picture at the end of the file has no point line at all.
        if (bmp is not null)
            program.Problems.Add($"Строка {bmpLine}: у картинки «{bmp}» нет строки с точкой наклейки");
        return program;
    }
}
