/*
 * Reads settings.json from the user's Konverter folder and runs one command from the arguments:
 * sign in, sign out, convert a set, or update, each building its own LicenseService, ConvertClient
 * or Updater from the settings. Conversion takes the longest path: it picks the postprocessor,
 * starts the licence and ticks it once a second, sends the set, waits and resends while the
 * service asks for a retry, and writes the returned files into the set's folder only if the
 * sources are still as they were sent. The process exits with 0 on success and 1 on every refusal
 * or error, including the usage text.
 */
using System.Text.Json;

namespace Konverter;

/// <summary>settings.json in the user's Konverter folder; an empty or missing address means the class's own default.</summary>
public sealed class Settings
{
    public string Site { get; set; } = "";
    public string Server { get; set; } = "";
    public string Feed { get; set; } = "";
    /// <summary>
    /// Options and Tools go to the service with every conversion send, and Options.OwnPost also
    /// decides which postprocessor is used.
    /// </summary>
    public ConvertOptions Options { get; set; } = new();
    public ToolSet Tools { get; set; } = new();
}

/// <summary>The console start: creates LicenseService, ConvertClient and Updater and sets them going.</summary>
public static class Program
{
    /// <summary>
    /// The same folder holds settings.json, the licence store license.dat and the updates folder,
    /// so all runs of the program share it.
    /// </summary>
    private static readonly string Home =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Konverter");
    private static readonly string UpdatesDir = Path.Combine(Home, "updates");

    public static async Task<int> Main(string[] argv)
    {
        // This runs before any other work, so the elevated apply path cleans up too.
        Updater.CleanupOld();
        // The restart flag is dropped wherever it appears, so a relaunched process matches the
        // same command patterns as a normal start.
        var args = argv.Where(a => a != Updater.RestartFlag).ToArray();
        // This needs exactly three arguments and runs before settings.json is read, so a settings
        // file that doesn't read can't block applying an update.
        if (args is [Updater.ApplyFlag, var newExe, var feedFile])
            return Updater.ApplyFromElevated(newExe, feedFile);
        try
        {
            var file = Path.Combine(Home, "settings.json");
            // A missing file gives defaults, and a file that holds JSON null deserializes to null,
            // which also falls back to new().
            var settings = File.Exists(file)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file), ConvertProtocol.Json) ?? new()
                : new Settings();
            // The list patterns match exact lengths, so "logout extra" or "convert" with one
            // argument falls through to Usage and exits 1.
            return args switch
            {
                ["login", var email] => await Login(settings, email),
                ["logout"] => await Logout(settings),
                ["convert", var machine, var setFile] => await Convert(settings, machine, setFile),
                ["update"] => await Update(settings),
                _ => Usage(),
            };
        }
        catch (Exception e) when (e is JsonException or ArgumentException or UriFormatException)
        {
            // A settings.json that doesn't read, an address in it that isn't one, or one that the classes refuse.
            Console.WriteLine("Настройки не подходят: " + e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Each command makes its own LicenseService, and license.dat is the only state shared between
    /// runs.
    /// </summary>
    private static LicenseService License(Settings settings) =>
        new(settings.Site, Path.Combine(Home, "license.dat"));

    private static async Task<int> Login(Settings settings, string email)
    {
        Console.Write("Пароль: ");
        // The password is read as one plain line from standard input; end of input gives an empty
        // password instead of null.
        var r = await License(settings).LoginAsync(email, Console.ReadLine() ?? "");
        if (r.Outcome == LicenseOutcome.Ok)
        {
            // Info is only read on Ok; Until is in unix seconds and is shown as a local short
            // date.
            Console.WriteLine($"Вход выполнен: {r.Info!.Email}, подписка оплачена до {DateTimeOffset.FromUnixTimeSeconds(r.Info.Until).LocalDateTime:d}");
            return 0;
        }
        Console.WriteLine(r.Message);
        if (r.BuyUrl != "") Console.WriteLine("Оформить подписку: " + r.BuyUrl);
        if (r.ForgottenUrl != "") Console.WriteLine("Восстановить пароль: " + r.ForgottenUrl);
        return 1;
    }

    private static async Task<int> Logout(Settings settings)
    {
        await License(settings).LogoutAsync();
        Console.WriteLine("Выход выполнен.");
        return 0;
    }

    private static async Task<int> Convert(Settings settings, string machineId, string setFile)
    {
        var model = MachineCatalog.Find(machineId);
        if (model is null)
        {
            Console.WriteLine($"Нет станка «{machineId}». Станки:");
            Machines();
            return 1;
        }
        if (!File.Exists(setFile))
        {
            Console.WriteLine($"Нет файла набора «{setFile}».");
            return 1;
        }
        // The model's own postprocessor is used only when the OwnPost option is on and the model
        // has one; in every other case the regular one is used.
        var post = settings.Options.OwnPost && model.OwnPostprocessor is { } own ? own : model.Postprocessor;
        var license = License(settings);
        // The outcome is only printed here. With an empty proof, ConvertAsync answers with the
        // "license" error without sending anything, as BadRepliesAreRefused checks, and the loop
        // below stops on that.
        var start = await license.StartAsync();
        if (start.Message != "") Console.WriteLine(start.Message);
        // The first tick comes after one second and then one each second; the timer is disposed
        // when the method returns.
        using var ticker = new Timer(_ => license.Tick(), null, 1000, 1000);

        var client = new ConvertClient(settings.Server);
        var dir = Path.GetDirectoryName(Path.GetFullPath(setFile))!;
        // A local function, so every resend reads license.Proof again and picks up whatever the
        // ticks have changed.
        Task<RemoteSet> Send() => client.ConvertAsync(post, model.Id, dir, setFile, settings.Options, settings.Tools, null, license.Proof);
        var set = await Send();
        // No proof is a stop, not a wait: the user has to sign in first.
        while (set.Retry && set.Error != "license")
        {
            // There is no cap on retries: the loop goes on every 30 seconds for as long as the
            // service sets Retry.
            Console.WriteLine(set.Message);
            await Task.Delay(TimeSpan.FromSeconds(30));
            set = await Send();
        }
        if (set.Error != "")
        {
            Console.WriteLine(set.Message);
            return 1;
        }
        // SourcesUnchanged checks every sent file against the disk. In KdtSetGoesUpAndComesBack,
        // rewriting b.bmp makes it false even though the reply never names b.bmp.
        if (!set.SourcesUnchanged())
        {
            Console.WriteLine("Набор изменился после отправки — ничего не записано, переведите его ещё раз.");
            return 1;
        }
        // Each returned name must resolve inside the set's folder with its own extension. Names
        // such as "../x.nc" or "sub/x.nc" are refused and reported rather than written, while an
        // existing file of the same name is overwritten.
        foreach (var (name, bytes) in set.Files)
            if (KdtPaths.TryResolve(dir, name, Path.GetExtension(name), out var path))
                File.WriteAllBytes(path, bytes);
            else
                Console.WriteLine("Не записан: " + name);
        var result = set.Result;
        Print("План", result.Plan);
        Print("Заметки", result.Notes);
        Print("Предупреждения", result.Warnings);
        Print("Ошибки", result.Problems);
        Print("Записано", result.Written);
        foreach (var label in result.Labels)
            Console.WriteLine($"Этикетка {label.Name}: {(label.Rotated ? "повёрнута" : "не повёрнута")}, {(label.Flipped ? "перевёрнута" : "не перевёрнута")}");
        // Panel is optional in the result, so this line appears only when the service sent one.
        if (result.Panel is { } panel)
            Console.WriteLine($"Деталь: отверстий {panel.Holes.Count}, пазов {panel.Grooves.Count}");
        return 0;
    }

    /// <summary>
    /// An empty list prints nothing, not even its title.
    /// </summary>
    private static void Print(string title, List<string> lines)
    {
        if (lines.Count == 0) return;
        Console.WriteLine(title + ":");
        foreach (var line in lines) Console.WriteLine("  " + line);
    }

    private static async Task<int> Update(Settings settings)
    {
        var updater = new Updater(settings.Feed, UpdatesDir);
        // Leftover downloads are cleared before checking, so only this run's download sits in
        // UpdatesDir.
        updater.CleanupDownloads();
        // Null means the feed has nothing newer than Updater.Current.
        var update = await updater.CheckAsync();
        if (update is null)
        {
            Console.WriteLine($"Установлена последняя версия {Updater.Current}.");
            return 0;
        }
        Console.WriteLine($"Новая версия {update.Version}. {update.Notes}");
        try
        {
            // Progress overwrites one console line through "\r", so the following WriteLine ends
            // that line before any further output.
            var file = await updater.DownloadAsync(update, new ConsoleProgress());
            Console.WriteLine();
            Updater.ApplyAndRestart(file, update, UpdatesDir);
            return 0;
        }
        catch (Exception e) when (e is UpdateDeclinedException or IOException or HttpRequestException)
        {
            Console.WriteLine();
            Console.WriteLine(e.Message);
            return 1;
        }
    }

    private sealed class ConsoleProgress : IProgress<double>
    {
        /// <summary>
        /// P0 multiplies by 100, so a report of 0.42 prints as 42 percent; values are expected as
        /// fractions of one.
        /// </summary>
        public void Report(double value) => Console.Write($"\rСкачано {value:P0}");
    }

    private static void Machines()
    {
        foreach (var m in MachineCatalog.All) Console.WriteLine($"  {m.Id} — {m.Title}");
    }

    /// <summary>
    /// Returns 1 even when it is asked for as help, because it is reached only when no command
    /// matched.
    /// </summary>
    private static int Usage()
    {
        Console.WriteLine("""
            Konverter — перевод программ ЧПУ для выбранного станка.

              Konverter login EMAIL                 войти по аккаунту сайта (пароль — строкой на входе)
              Konverter logout                      выйти
              Konverter convert СТАНОК ФАЙЛ_НАБОРА  перевести набор для станка
              Konverter update                      обновить программу

            Станки:
            """);
        Machines();
        Console.WriteLine("Опции (settings.json, Options.On):");
        // Each option is listed with its catalog default, which applies whenever Options.On
        // doesn't name it.
        foreach (var o in OptionCatalog.All)
            Console.WriteLine($"  {o.Id} — {o.Title}{(o.DefaultOn ? " (включена по умолчанию)" : "")}");
        return 1;
    }
}
