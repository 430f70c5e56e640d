/*
 * Runs the built Konverter executable as a child process and checks its exit code and standard
 * output. Each test points the child's XDG_CONFIG_HOME at its own directory from
 * ConvertTests.Temp, so only the settings a test writes there are seen.
 */
using System.Diagnostics;

namespace Konverter;

public class StartTests
{
    private static (int Code, string Output) Run(string config, params string[] args)
    {
        // Only standard output is redirected, so the child's standard error still goes to the test
        // runner's console.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Konverter")) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["XDG_CONFIG_HOME"] = config;
        using var process = Process.Start(psi)!;
        // Output is read to the end before WaitForExit, so a child that fills the pipe buffer
        // cannot block while the test waits on it.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void ApplyUpdateWithAMissingFileExits2()
    {
        // Both paths lie under a directory that is not expected to exist; the program must answer
        // with exit code 2.
        Assert.Equal(2, Run(ConvertTests.Temp(), "--apply-update", "/nonexistent/new.exe", "/nonexistent/latest.json").Code);
    }

    [Fact]
    public void AnAddressThatIsNoneIsReported()
    {
        var config = ConvertTests.Temp();
        Directory.CreateDirectory(Path.Combine(config, "Konverter"));
        // The Site value is a host and port with no scheme, and the logout run must stop with exit
        // code 1 and the settings message.
        File.WriteAllText(Path.Combine(config, "Konverter", "settings.json"), """{ "Site": "127.0.0.1:5080" }""");
        var (code, output) = Run(config, "logout");
        Assert.Equal(1, code);
        Assert.StartsWith("Настройки не подходят", output);
    }
}
