using System.Diagnostics;

namespace Konverter;

public class StartTests
{
    [Fact]
    public void ApplyUpdateWithAMissingFileExits2()
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Konverter"))
        {
            ArgumentList = { "--apply-update", "/nonexistent/new.exe", "/nonexistent/latest.json" },
            RedirectStandardOutput = true,
        };
        using var process = Process.Start(psi)!;
        process.WaitForExit();
        Assert.Equal(2, process.ExitCode);
    }
}
