/*
 * Checks the pure rules that need no server. These are the protocol's path and name checks, how
 * KdtPaths keeps names in one folder, LabelProgram parsing with its problem messages, corner mark
 * counts by length, option defaults, and the machine and postprocessor catalog lookups.
 */
namespace Konverter;

public class RulesTests
{
    [Fact]
    public void ProtocolPathsAndNames()
    {
        Assert.True(ConvertProtocol.IsSafePath("set/a.nc"));
        Assert.True(ConvertProtocol.IsSafePath("a.BMP"));
        // Refused are traversal, empty or leading segments, a trailing slash, backslashes, an
        // extension such as .exe, a leading space, a segment ending in a dot, "?", a path of nine
        // segments and a name of 401 characters.
        foreach (var bad in new[] { "", "../a.nc", "a/../b.nc", "a//b.nc", "/a.nc", "a/", "a\\b.nc", "a.exe", " a.nc", "a./b.nc", "a?.nc",
                     "1/2/3/4/5/6/7/8/9.nc", new string('a', 398) + ".nc" })
            Assert.False(ConvertProtocol.IsSafePath(bad), bad);
        Assert.True(ConvertProtocol.IsSafeName("a.tcn"));
        Assert.False(ConvertProtocol.IsSafeName("set/a.nc"));
        // A bare name of 201 characters is too long, although a 401-character path name was the
        // case tested above.
        Assert.False(ConvertProtocol.IsSafeName(new string('a', 198) + ".nc"));
    }

    [Fact]
    public void KdtPathsStayInTheFolder()
    {
        var dir = ConvertTests.Temp();
        File.WriteAllText(Path.Combine(dir, "MAIN.nc"), "");
        // The lookup ignores case and hands back the name as it is on disk.
        Assert.True(KdtPaths.TryExisting(dir, "main.NC", ".nc", out var found));
        Assert.Equal(Path.Combine(dir, "MAIN.nc"), found);
        Assert.False(KdtPaths.TryExisting(dir, "other.nc", ".nc", out _));
        // TryResolve accepts a name that doesn't exist yet and places it directly in the folder.
        Assert.True(KdtPaths.TryResolve(dir, "new.nc", ".nc", out var path));
        Assert.Equal(Path.Combine(dir, "new.nc"), path);
        foreach (var bad in new[] { "../x.nc", "..\\x.nc", "/tmp/x.nc", "sub/x.nc", "..", "x.bmp", "x?.nc", "" })
            Assert.False(KdtPaths.TryResolve(dir, bad, ".nc", out _), bad);
    }

    [Fact]
    public void LabelProgramParse()
    {
        var program = LabelProgram.Parse(string.Join("\r\n",
            "// MSG \"commented.bmp\"",
            "MSG \"lonely.bmp\"",
            "MSG \"main.nc\" // the main program",
            "MSG \"a.bmp\"",
            "",
            "G0 X-12.5 Y3 // R45",
            "MSG \"../evil.bmp\"",
            "G0 X1 Y1",
            "MSG \"..\\\\evil.nc\"",
            "MSG \"last.bmp\""));

        Assert.Equal("main.nc", program.MainProgram);
        // The last two numbers equal the line numbers of the MSG and G0 lines, 4 and 6, and the
        // value after the coordinates is 0.
        Assert.Equal([new LabelItem("a.bmp", -12.5, 3, 0, 4, 6)], program.Labels);
        Assert.Equal(4, program.Problems.Count);
        Assert.StartsWith("Строка 2: у картинки «lonely.bmp»", program.Problems[0]);
        Assert.StartsWith("Строка 7: недопустимое имя картинки", program.Problems[1]);
        Assert.StartsWith("Строка 9: недопустимое имя основной УП", program.Problems[2]);
        Assert.StartsWith("Строка 10: у картинки «last.bmp»", program.Problems[3]);
    }

    [Fact]
    public void CornerMarksCountByLength()
    {
        // With no rules given, a 5000 mm length gets 4 marks.
        Assert.Equal(4, new CornerMarkSettings().CountFor(5000));
        var marks = new CornerMarkSettings { Rules = [new() { UpTo = 2000, Count = 6 }, new() { UpTo = 1000, Count = 4 },
            new() { UpTo = 500, Count = 2 }, new() { UpTo = 0, Count = 8 }] };
        // The rules are given unsorted. 1000.005 still gets the 1000 rule's 4, 2500 is above every
        // rule and gets 6, and 100 gets 4, not the 2 of the 500 rule.
        Assert.Equal(4, marks.CountFor(1000.005));
        Assert.Equal(6, marks.CountFor(1500));
        Assert.Equal(6, marks.CountFor(2500));
        Assert.Equal(4, marks.CountFor(100));
    }

    [Fact]
    public void OptionsFallBackToTheirDefault()
    {
        // Only CornerMarks is set; LabelTurn is on through its catalog default, and an Id the
        // catalog doesn't know is off.
        var options = new ConvertOptions { On = { [OptionCatalog.CornerMarks] = true } };
        Assert.True(options.IsOn(OptionCatalog.CornerMarks));
        Assert.True(options.IsOn(OptionCatalog.LabelTurn));
        Assert.False(options.IsOn("unknown"));
    }

    [Fact]
    public void MachinesAndPostprocessors()
    {
        // ForPostprocessor ignores case, and a null Id gives null rather than throwing.
        Assert.Equal("weihong-labels", MachineCatalog.ForPostprocessor("weihonglabels")?.Id);
        Assert.Null(MachineCatalog.ForPostprocessor("nope"));
        Assert.Null(MachineCatalog.ForPostprocessor(null!));
        Assert.Equal("BeaverOwn", MachineCatalog.Find("weihong-labels")!.OwnPostprocessor?.Id);
        // KDTDelta is in the open list, not the Own list, so naming it as OwnPost resolves to no
        // own postprocessor.
        Assert.Null((MachineCatalog.All[0] with { OwnPost = "KDTDelta" }).OwnPostprocessor);
        Assert.Null(MachineCatalog.All[0].OwnPostprocessor);
    }
}
