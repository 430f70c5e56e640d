using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Konverter;

/// <summary>
/// Автообновление. Манифест подписан закрытым ключом, в программу зашит публичный.
/// Без подписи манифест недействителен; хеш файла сверяется после скачивания.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Updater
{
    /// <summary>Имя программы в манифесте: подпись действует только для неё.</summary>
    public const string ProgramId = "konverter";
    public const string DefaultFeed = "https://belrinor.ru/downloads/cnc-converter/latest.json";
    public const string RestartFlag = "--restarted";
    public const string ApplyFlag = "--apply-update";

    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAsixEn33YmyI/RgTNkd/z
        KCmCAHmNm/XP8nv3BDqZb6QY//AwFILSLPXy+goKPsZs6tlLMB5zV1cNM1T0TBpP
        zEemLhXKCtpdi6dhhckb/PpfqU3JY5ZRBz3N2Z53ptobXUIP52zEJNpEur84MrB9
        bwrokKpz8UrYFsvtb4Ho+t/Pbcr60U+znjVQ0D5nUrfDoEMemUyScHj5OjQEOnsz
        iBGyD9k+NCY0EVjMTQfBOvfXRBv+aZnNHDBHys1s+xkBTFaTdUGyllmDctV63XbN
        U17oLNgzkS8IsqTysBCxNR/kJjFQaqtaHsVw5SwyikoGyrCxDHhPYAW/W8J7+k2Z
        qivbBQRjUa2inP6cHTcORWUZTkw+tbAzTTbX1GyvW9K1z7+ddaFsyM8TVK0+KJje
        vT9UHLnYByOZW/ZfT1HleEjl7w6iPv4ujJTWeXmywmdO2/a5D0iTrOMOzVsm0h4T
        7r+CvUcho85m3N1ntmp+cb2daG0PVk7ocEkvuT0AQM8FAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    private readonly string _feed, _dir;
    private readonly RSA _key;
    private readonly HttpClient _http;

    /// <summary>Куда скачивать — каталог задаётся снаружи, чтобы тесты могли подставить свой.</summary>
    public Updater(string feed, string workDir, string? publicKeyPem = null)
    {
        _feed = string.IsNullOrWhiteSpace(feed) ? DefaultFeed : feed.Trim();
        var uri = new Uri(_feed);
        // Plain http is accepted only for loopback addresses, for example a local test server.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new ArgumentException("Адрес обновлений должен быть https://", nameof(feed));
        _dir = workDir;

        _key = RSA.Create();
        _key.ImportFromPem(publicKeyPem ?? PublicKeyPem);

        // The timeout covers the whole request including the body, so a 30-minute limit bounds the
        // full download.
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZALRAREL-CNC-Converter/" + Current);
    }

    /// <summary>Версия программы из сборки: три первых числа, отрицательная сборка считается нулём.</summary>
    public static Version Current
    {
        get
        {
            var v = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
            // A two-part assembly version has Build = -1. Max turns it into 0, so 1.2 becomes
            // 1.2.0.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    // ---- check ---------------------------------------------------------------

    /// <summary>Null — обновления нет, манифест битый или сети нет: программа работает как прежде.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            // Кеш назойлив: манифест подменяется без смены имени файла.
            using var req = new HttpRequestMessage(HttpMethod.Get,
                _feed + (_feed.Contains('?') ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks);
            req.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };

            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return null;

            // Манифест — пара килобайт; лишнего не тянем.
            if (resp.Content.Headers.ContentLength is > 1024 * 1024) return null;
            // When there is no Content-Length, buffering past 1 MiB throws HttpRequestException,
            // which the filter below catches. The early check above only covers a declared length.
            await resp.Content.LoadIntoBufferAsync(1024 * 1024, ct);
            var u = Parse(await resp.Content.ReadAsStringAsync(ct));
            // Only a strictly newer version counts. Current always has three parts, so a manifest
            // "1.3" (build undefined) sorts below a running 1.3.0.
            return u != null && u.Version > Current ? u : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            return null; // нет сети, DNS, сервер опять лежит — это штатно
        }
    }

    // ---- верификация ---------------------------------------------------------

    /// <summary>
    /// Сначала проверяет подпись, потом парсит содержимое — ни одного решения по неподписанному тексту.
    /// </summary>
    public UpdateInfo? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A missing "manifest" or "sig" property throws KeyNotFoundException, and bad base64
            // throws FormatException. Both are caught below and yield null.
            var payload = Convert.FromBase64String(doc.RootElement.GetProperty("manifest").GetString() ?? "");
            var sig     = Convert.FromBase64String(doc.RootElement.GetProperty("sig").GetString() ?? "");

            // The signature is checked over the raw decoded manifest bytes before any field is
            // read, so nothing below acts on unsigned text. It uses PKCS#1 v1.5 padding with
            // SHA-256, and the signing side must use the same pair.
            if (!_key.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;

            using var man = JsonDocument.Parse(payload);
            var m = man.RootElement;
            if (Str(m, "program") != ProgramId || !Version.TryParse(Str(m, "version"), out var v))
                return null;

            var url  = Str(m, "url");
            // The hash is lowercased here because Sha returns lowercase hex and the two are
            // compared as plain strings.
            var sha  = Str(m, "sha256").ToLowerInvariant();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || ((uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) || sha.Length != 64))
                return null;
            // size обязателен и не больше 1 ГБ: битый манифест не заставит качать что угодно.
            var size = m.TryGetProperty("size", out var ss) && ss.TryGetInt64(out var n) ? n : 0;
            // The limit is 1L << 30 = 1 073 741 824 bytes. A missing, non-integer or zero size
            // becomes 0 and is rejected, so every UpdateInfo built here has a positive Size.
            if (size <= 0 || size > (1L << 30)) return null;

            return new UpdateInfo
            {
                Version = v, Url = url, Size = size, Sha256 = sha,
                Notes = Str(m, "notes"), Date = Str(m, "date"),
                Raw = json,
            };
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException
                                       or InvalidOperationException or CryptographicException)
        {
            return null;
        }
    }

    // ---- скачивание ----------------------------------------------------------

    /// <summary>Качает во временный файл в рабочей папке, сверяет размер и хеш.
    /// Возвращает путь готового файла.</summary>
    public async Task<string> DownloadAsync(UpdateInfo u, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(_dir);
        // This name must keep the shape the CleanupDownloads regex expects, three version numbers
        // and .exe. A four-part version would be deleted there as unrecognised.
        var file = Path.Combine(_dir, $"CNC-Converter-{u.Version}.exe");
        var part = file + ".part";

        // Уже скачанное и названное верно — качать второй раз незачем.
        if (File.Exists(file) && Sha(file) == u.Sha256)
            return file;

        using var resp = await _http.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Заявленный сервером размер обязан совпасть с подписанным.
        var total = resp.Content.Headers.ContentLength ?? u.Size;
        if (total != u.Size) throw new IOException("Сервер сообщил другой размер обновления");

        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(part))
        {
            var buf = new byte[64 * 1024];
            long got = 0;
            int read;
            // Стриминг без буферизации; больше подписанного размера не принимаем.
            while ((read = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, read), ct);
                got += read;
                // The limit is checked after the write, so at most one 64 KiB buffer beyond Size
                // reaches .part before the throw.
                if (got > u.Size) throw new IOException("Обновление больше подписанного размера");
                if (total > 0) progress?.Report(Math.Min(1.0, (double)got / total));
            }
        }

        // This catches a stream that ended early, where fewer bytes than signed arrived without an
        // error.
        if (u.Size > 0 && new FileInfo(part).Length != u.Size)
        {
            File.Delete(part);
            throw new IOException("Файл скачался не целиком — попробуйте ещё раз");
        }
        if (Sha(part) != u.Sha256)
        {
            File.Delete(part);
            throw new IOException("Файл повреждён при скачивании (контрольная сумма не совпала) — попробуйте ещё раз");
        }

        // The final name is given only after the size and hash match. A file under that name is
        // therefore trusted by the shortcut at the top on the next call.
        File.Move(part, file, overwrite: true);
        return file;
    }

    // ---- установка -----------------------------------------------------------

    /// <summary>
    /// Заменяет программу и перезапускает её:
    /// • exe в каталоге с правом записи — переименование + копирование, без UAC;
    /// • права нет — UAC поднимает копию самого этого exe с --apply-update, и
    ///   она делает замену сама;
    /// • права нет и UAC отклонён — исключение, дальше его показывает окно.
    /// </summary>
    public static void ApplyAndRestart(string newExe, UpdateInfo u, string workDir)
    {
        var cur = Environment.ProcessPath ?? throw new InvalidOperationException("Не найден файл программы");

        if (CanWrite(Path.GetDirectoryName(cur)!))
        {
            // Windows не заменяет запущенный exe, зато позволяет его переименовать — делаем так.
            var old = cur + "." + DateTime.Now.Ticks + ".old";
            File.Move(cur, old);
            // No overwrite is needed because cur has just been moved away.
            try { File.Copy(newExe, cur); }
            catch { File.Move(old, cur); throw; } // не вышло — возвращаем, программа не останется без exe
        }
        else
        {
            ApplyElevated(cur, newExe, u, workDir);
        }

        // This is reached only on success, because the elevated branch throws on refusal or a
        // non-zero exit. The restart then launches the replaced file.
        Restart(cur);
    }

    /// <summary>Есть ли запись в папку — по факту, пробным файлом.</summary>
    public static bool CanWrite(string dir)
    {
        try
        {
            // DeleteOnClose removes the probe file as soon as the stream is disposed. The GUID
            // keeps parallel probes from colliding.
            using var fs = File.Create(Path.Combine(dir, ".zalrarel-write-" + Guid.NewGuid().ToString("N")),
                1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    private static void Restart(string cur)
    {
        var psi = new ProcessStartInfo(cur)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(cur)!,
        };
        // ArgumentList экранирует сам: аргументы с пробелами не нужно обрамлять кавычками вручную.
        foreach (var a in Environment.GetCommandLineArgs().Skip(1).Where(a => a != RestartFlag))
            psi.ArgumentList.Add(a);
        // Any earlier RestartFlag is filtered out above, so repeated restarts pass it exactly
        // once.
        psi.ArgumentList.Add(RestartFlag);
        Process.Start(psi);
    }

    /// <summary>
    /// UAC-вызов самого себя с --apply-update. Подписанный манифест кладётся в рабочий каталог,
    /// пути к нему и к новому файлу передаются аргументами. Блокируемся до конца;
    /// ненулевой код выхода превращается в понятное исключение.
    /// </summary>
    private static void ApplyElevated(string cur, string newExe, UpdateInfo u, string workDir)
    {
        Directory.CreateDirectory(workDir);
        var feedFile = Path.Combine(workDir, $"latest-{u.Version}.json");
        // The raw signed JSON is saved, not the parsed object, so the elevated process can verify
        // the signature itself. It is written without a BOM.
        File.WriteAllText(feedFile, u.Raw, new UTF8Encoding(false));

        var psi = new ProcessStartInfo(cur)
        {
            UseShellExecute = true, // runas работает только через shell
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(cur)!,
            Arguments = $"{ApplyFlag} \"{newExe}\" \"{feedFile}\"",
        };

        Process? p;
        try { p = Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) // отказ UAC
        {
            throw new UpdateDeclinedException();
        }
        if (p == null) throw new IOException("Windows не запустила обновление");

        using (p)
        {
            // This blocks until the elevated process finishes. Its exit codes map to the messages
            // in ApplyError.
            p.WaitForExit();
            if (p.ExitCode != 0) throw new IOException(ApplyError(p.ExitCode));
        }
    }

    private static string ApplyError(int code) => code switch
    {
        2 => "Обновление не прошло проверку подписи или контрольной суммы — скачайте его заново",
        3 => "Это не новая версия — обновление не нужно",
        4 => "Windows не дала заменить файл программы — закройте другие окна CNC Converter и попробуйте ещё раз",
        _ => $"Обновление не поставилось (код {code})",
    };

    // ---- --apply-update: этот процесс поднят UAC, права у него есть — файл заменяем сам ---

    /// <summary>
    /// Коды выхода: 0 — готово; 2 — подпись/хеш/размер не сошлись (файл трогать нельзя);
    /// 3 — манифест не новее запущенной версии; 4 — нет прав или файл занят.
    /// </summary>
    public static int ApplyFromElevated(string newExe, string feedFile)
    {
        var cur = Environment.ProcessPath;
        // Missing files are reported as a verification failure (2) so the caller tells the user to
        // download again.
        if (cur == null || !File.Exists(newExe) || !File.Exists(feedFile)) return 2;

        // The manifest is re-verified with the built-in key, not one passed in, so the elevated
        // process repeats every check on its own.
        var r = ApplyFrom(cur, newExe, File.ReadAllText(feedFile), PublicKeyPem, Current);
        // Старый exe остаётся рядом как .old; что не удалилось сразу — удаляется после перезагрузки.
        if (r == 0) ScheduleOldRemoval(cur);
        return r;
    }

    /// <summary>
    /// Вся логика подмены — без UAC, чтобы её можно было проверять на временных каталогах.
    /// Сначала подпись манифеста, потом размер и хеш скачанного файла, и только после этого
    /// текущий exe переименовывается в .old, а новый ставится на его место.
    /// </summary>
    public static int ApplyFrom(string cur, string newExe, string feedJson, string publicKeyPem,
        Version running)
    {
        // Прошлые обновления лежат рядом как …exe.NNNNNNNNNN.old — прибираем то, что удаётся.
        var dir = Path.GetDirectoryName(cur)!;
        foreach (var old in Directory.GetFiles(dir, Path.GetFileName(cur) + ".*.old"))
            try { File.Delete(old); } catch (Exception) { /* занят — удалится позже */ }

        // Only the key matters here, since Parse makes no network call. A null feed falls back to
        // DefaultFeed, which passes the https check in the constructor.
        var u = new Updater(feed: null!, workDir: Path.GetTempPath(), publicKeyPem: publicKeyPem).Parse(feedJson);
        if (u == null) return 2;              // неподписан, битая подпись, чужая программа/версия
        // Only a strictly newer version is installed, so reinstalling or downgrading is refused
        // with code 3.
        if (u.Version <= running) return 3;   // не новее запущенной версии

        var stage = cur + ".new";
        try
        {
            // The size and hash are checked on the staged copy itself. The bytes that get renamed
            // into place are exactly the bytes that were verified.
            File.Copy(newExe, stage, overwrite: true); // в той же папке — дальше rename, а не копия
            if (new FileInfo(stage).Length != u.Size || Sha(stage) != u.Sha256)
            {
                File.Delete(stage); // порча/подмена уже после скачивания
                return 2;
            }

            var old = cur + "." + DateTime.Now.Ticks + ".old";
            // The rename frees the name even while this exe is running. If the second move fails,
            // the old file goes back, so the folder never stays without the program.
            File.Move(cur, old);
            try { File.Move(stage, cur); }
            catch { File.Move(old, cur); throw; }
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Stage may not exist yet if the copy itself failed, so this delete is best-effort.
            try { File.Delete(stage); } catch (Exception) { /* не страшно */ }
            return 4; // занят / нет прав
        }
    }

    // ---- отложенное удаление ---------------------------------------------------
    // Запущенный файл Windows удалить не даст: такие .old помечаются MoveFileEx
    // с MOVEFILE_DELAY_UNTIL_REBOOT и удаляются при перезагрузке.
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string? replacement, int flags);
    private const int MoveFileDelayUntilReboot = 0x4;

    private static void ScheduleOldRemoval(string cur)
    {
        try
        {
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(cur)!, Path.GetFileName(cur) + ".*.old"))
                if (!DeleteNow(old))
                    MoveFileEx(old, null, MoveFileDelayUntilReboot);
        }
        catch (Exception) { /* каталог недоступен — не до него */ }
    }

    private static bool DeleteNow(string f)
    {
        try { File.Delete(f); return true; }
        catch (Exception) { return false; /* занят */ }
    }

    /// <summary>Удаляет .old-файлы, оставшиеся рядом с программой от прошлых обновлений.</summary>
    public static void CleanupOld()
    {
        try
        {
            var cur = Environment.ProcessPath;
            if (cur == null) return;
            foreach (var old in Directory.GetFiles(Path.GetDirectoryName(cur)!, Path.GetFileName(cur) + ".*.old"))
                try { File.Delete(old); }
                catch (Exception) { /* ещё занят — подметёт следующий запуск */ }
        }
        catch (Exception) { /* каталог недоступен — подметут в следующий раз */ }
    }

    /// <summary>Скачанные exe копятся с каждым обновлением. Удаляем недокачанные, файлы с
    /// непонятным именем и версии не новее запущенной.</summary>
    public void CleanupDownloads()
    {
        try
        {
            if (!Directory.Exists(_dir)) return;
            foreach (var f in Directory.GetFiles(_dir, "CNC-Converter-*"))
            {
                var m = Regex.Match(Path.GetFileName(f), @"^CNC-Converter-(\d+\.\d+\.\d+)\.exe(\.part)?$");
                // Group 2 is the ".part" suffix, so partial downloads are always removed. Names
                // that do not match and versions not newer than Current are removed too.
                if (!m.Success || m.Groups[2].Success || Version.Parse(m.Groups[1].Value) <= Current)
                    try { File.Delete(f); } catch (Exception) { /* занят — в следующий раз */ }
            }
        }
        catch (Exception) { /* каталог спрятан или открыт — тут не до него */ }
    }

    private static string Sha(string path)
    {
        using var fs = File.OpenRead(path);
        // The output is lowercase hex, to match the lowercased manifest hash.
        return Convert.ToHexStringLower(SHA256.HashData(fs));
    }

    private static string Str(JsonElement r, string name)
        => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
