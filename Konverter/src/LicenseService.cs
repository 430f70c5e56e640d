using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Konverter;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class LicenseService
{
    // IDs and server address must match the site module exactly.
    public const string ProgramId = "konverter";
    public const string DefaultServer = "https://license-site.example/";

    private const string SitePublicKey = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAzqlok7BtdRfNWfoZ2GO4
        dgFc0AQWnYLcDmRQrcGWiSqbfyWiwB+Onr7faXfUie4N5EdUDWbSAiUwCvxmM4BT
        7Klf63njhk7LFeg8TdFfSf/tM4Sw+YMwOn4uhFafe9xrOzwOe6uNd8HshmUibOdm
        KPFqUuTF03a3Ilv9ZFb6aHbvNyHvVKlKK97JRrm47PORPec/8h/b44oPJVORUokQ
        w7bI44XU996B98GvY026wTF08F1GppoT3dmnlZSHNLiG68WYSuW/eQCM+AN0sMcY
        MsTBNU9tw6xBHZt2rU7z3loLR6HK0h5x/dAF6Pi/zqqLyM8WiFXsbCFM/VuU115C
        /UgJ18lK7R8r3gy89RH2y3hAAVxZRUKwg6k6G4AhBMcK9AxoDANcUazoMJxLr8Rk
        m4D5Hsw7474BPNnC6cgakzMjT1NuT+5V6WU+K9fl+AP98U+CZq6/DIWA6JczerCj
        zeq6tAf0T8rSs41NlsWEjsXuJWJhmetR9qx04Ojm0qnlAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    /// <summary>How far the clock may go back before the stored proof is no longer trusted.</summary>
    private static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(10);

    private readonly string _server;
    private readonly string _file;
    private readonly RSA _key;
    private readonly HttpClient _http;

    /// <summary>Monotonic deadline until which the current proof is valid.</summary>
    private long _deadlineTick;
    /// <summary>Moment of the last budget charge, in monotonic time.</summary>
    private long _budgetTick;
    private Stored _stored = new();

    public LicenseService(string server, string file, string? publicKeyPem = null)
    {
        var trimmed = string.IsNullOrWhiteSpace(server) ? DefaultServer : server.Trim();
        if (!trimmed.EndsWith('/'))
        {
            trimmed += "/";
        }
        var uri = new Uri(trimmed);
        // A license does not travel well over plain HTTP — and a logged-in account travels too,
        // so a foreign host stuck into the settings file would steal it.
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
        {
            throw new ArgumentException("Адрес сайта должен быть https://", nameof(server));
        }
        _server = trimmed;
        _file = file;
        _key = RSA.Create();
        _key.ImportFromPem(publicKeyPem ?? SitePublicKey);
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZALRAREL-Konverter");
        DeviceId = MakeDeviceId();
        Load();
    }

    public string Site => _server;
    public string DeviceId { get; }
    public static string DeviceName => Environment.MachineName;
    public LicenseInfo? Current { get; private set; }
    public bool WorkingOffline { get; private set; }
    /// <summary>Whether the current proof is still valid.</summary>
    public bool Allowed => Current is not null && Environment.TickCount64 < _deadlineTick;
    public bool HasToken => _stored.Token != "";
    public string LastEmail => _stored.Email;

    public async Task<LicenseResult> StartAsync()
    {
        // With no saved token there is nothing to refresh or fall back on, so the site is not
        // contacted and the message is left empty.
        if (!HasToken)
        {
            return Denied("signed_out", "");
        }
        var result = await RefreshAsync();
        // An unreachable site falls back to the proof on disk; a denial or a good reply is
        // returned as is.
        return result.Outcome == LicenseOutcome.Offline ? UseStored(result) : result;
    }

    public async Task<LicenseResult> LoginAsync(string email, string password)
    {
        var reply = await PostAsync("login", new Dictionary<string, string>
        {
            ["email"] = email.Trim(),
            ["password"] = password,
            ["program"] = ProgramId,
            ["device"] = DeviceId,
            ["device_name"] = DeviceName,
        });
        if (reply is null)
        {
            return Offline("Нет связи с сайтом. Проверьте интернет и попробуйте ещё раз.");
        }
        if (!reply.Ok)
        {
            return FromDenial(reply, false);
        }
        var info = Verify(reply.License, reply.Sig);
        // Both the signature check and the 64-character token length must pass; a reply that is ok
        // but fails either is treated as unreadable, not as a denial.
        if (info is null || reply.Token.Length != 64)
        {
            return Denied("bad_reply", "Сайт ответил непонятно. Обновите программу или напишите нам.");
        }
        _stored = new Stored
        {
            Token = reply.Token,
            Email = info.Email,
            License = reply.License,
            Sig = reply.Sig,
            LastSeen = NowUnix(),
        };
        Accept(info);
        Save();
        return new LicenseResult { Outcome = LicenseOutcome.Ok, Info = info };
    }

    public async Task<LicenseResult> RefreshAsync()
    {
        if (!HasToken)
        {
            return Denied("signed_out", "");
        }
        var reply = await PostAsync("refresh", new Dictionary<string, string>
        {
            ["token"] = _stored.Token,
            ["program"] = ProgramId,
            ["device"] = DeviceId,
        });
        // Unreachable, "unavailable" and "too_many_attempts" are all treated as no connection, so
        // the saved proof keeps working instead of signing the user out.
        if (reply is null || (!reply.Ok && reply.Error == "unavailable" || (!reply.Ok && reply.Error == "too_many_attempts")))
        {
            return Offline("Нет связи с сайтом — работаем по сохранённой проверке.");
        }
        if (!reply.Ok)
        {
            // The site definitively says the subscription is no longer valid — the proof on disk must not save it.
            return FromDenial(reply, reply.Error is "expired" or "no_subscription" or "email_unconfirmed");
        }
        // The site rotates the token on every check. If that is not saved locally and the program closes,
        // the next launch sends a dead token — and the seller loses his seat everywhere.
        if (reply.Token.Length == 64 && reply.Token != _stored.Token)
        {
            _stored.Token = reply.Token;
            Save();
        }
        var info = Verify(reply.License, reply.Sig);
        if (info is null)
        {
            return Offline("Сайт ответил непонятно — работаем по сохранённой проверке.");
        }
        _stored.License = reply.License;
        _stored.Sig = reply.Sig;
        _stored.Email = info.Email;
        // Max keeps a clock that went back from lowering the stamp that UseStored compares
        // against.
        _stored.LastSeen = Math.Max(_stored.LastSeen, NowUnix());
        Accept(info);
        Save();
        return new LicenseResult { Outcome = LicenseOutcome.Ok, Info = info };
    }

    public LicenseResult UseStored(LicenseResult offline)
    {
        WorkingOffline = true;
        // A proof already running in monotonic time keeps its deadline; re-reading the disk here
        // would only reset it.
        if (Allowed)
        {
            return new LicenseResult { Outcome = LicenseOutcome.Offline, Message = offline.Message, Info = Current };
        }
        var info = Verify(_stored.License, _stored.Sig);
        var now = NowUnix();
        if (info is null)
        {
            return Offline("Нет связи с сайтом. Для первого входа нужен интернет.");
        }
        // The clock was moved back to steal time — a program that was already open is not killed, but a check is needed.
        if (now < _stored.LastSeen - (long)ClockSlack.TotalSeconds)
        {
            return Offline("Часы компьютера переведены назад. Подключитесь к интернету, чтобы проверить подписку.");
        }
        // Whole proof limit: the earlier of the hard deadline (until) and the wish to re-meet soon (check_by).
        var limit = Math.Min(info.CheckBy, info.Until);
        // Clamped to zero so a limit in the past yields no budget rather than a negative one.
        long fromNow = Math.Max(0, limit - now);
        // Clock wound back later — the recorded meter always decides (though this is already covered by the stamp).
        long left = _stored.OfflineLeft < 0 ? fromNow : Math.Min(_stored.OfflineLeft, fromNow);
        if (left <= 0)
        {
            return Offline(info.Until <= now
                ? "Оплаченный срок закончился, а сайт недоступен. Подключитесь к интернету."
                : "Программа работала без интернета 3 дня. Подключитесь к интернету, чтобы проверить подписку.");
        }
        _stored.LastSeen = Math.Max(_stored.LastSeen, now);
        _stored.OfflineLeft = left;
        Save();
        Current = info;
        _budgetTick = Environment.TickCount64;
        // Budget is in seconds and TickCount64 in milliseconds: 3 days left gives a deadline
        // 259200000 ticks ahead.
        _deadlineTick = _budgetTick + left * 1000;
        return new LicenseResult { Outcome = LicenseOutcome.Offline, Message = offline.Message, Info = info };
    }

    /// <summary>Charged every second: the offline budget shrinks in monotonic time and the last-seen wall clock time is recorded.</summary>
    public void Tick()
    {
        var tick = Environment.TickCount64;
        var now = NowUnix();
        var dirty = false;
        // Only charges when a meter exists and the tick did not go backwards; otherwise the charge
        // point is just reset to now.
        if (_budgetTick > 0 && tick >= _budgetTick && _stored.OfflineLeft >= 0)
        {
            // Whole seconds only; the remainder stays in the gap because _budgetTick moves forward
            // by exactly the charged seconds.
            var wasted = (tick - _budgetTick) / 1000;
            if (wasted > 0)
            {
                // Floors at zero; -1 is never reached here because the branch requires a recorded
                // meter.
                _stored.OfflineLeft = Math.Max(0, _stored.OfflineLeft - wasted);
                _budgetTick += wasted * 1000;
                dirty = true;
            }
        }
        else
        {
            _budgetTick = tick;
        }
        // Used to look back when a program that was open for hours checks.
        if (now > _stored.LastSeen + 60 && HasToken)
        {
            _stored.LastSeen = now;
            dirty = true;
        }
        if (dirty && HasToken)
        {
            Save();
        }
    }

    public async Task LogoutAsync()
    {
        var token = _stored.Token;
        // Local state is cleared first, so signing out works even when the site cannot be reached.
        Forget(false);
        if (token != "")
        {
            try
            {
                await PostAsync("logout", new Dictionary<string, string> { ["token"] = token });
            }
            catch (Exception)
            {
                // the token on the site will expire by itself, nothing is lost here
            }
        }
    }

    /// <summary>The proof is considered good only if it is for this program and this computer.</summary>
    public LicenseInfo? Verify(string licenseB64, string sigB64)
    {
        var info = SiteLicense.Read(_key, licenseB64, sigB64);
        // A proof signed by the site for another program or another computer is rejected the same
        // as a bad signature.
        if (info is null || info.Program != ProgramId || info.Device != DeviceId)
        {
            return null;
        }
        return info;
    }

    /// <summary>The site's proof and signature, or empty strings when there is no current license.</summary>
    public (string License, string Sig) Proof => Current is null ? ("", "") : (_stored.License, _stored.Sig);

    private void Accept(LicenseInfo info)
    {
        var now = NowUnix();
        // Whole budget is counted in stable time: from the limit (the earlier of until and check_by) to now.
        long left = Math.Max(0, Math.Min(info.CheckBy, info.Until) - now);
        WorkingOffline = false;
        Current = info;
        _stored.LastSeen = Math.Max(_stored.LastSeen, now);
        _stored.OfflineLeft = left;
        _budgetTick = Environment.TickCount64;
        _deadlineTick = _budgetTick + left * 1000;
    }

    private LicenseResult FromDenial(Reply reply, bool keepToken)
    {
        Forget(keepToken);
        return new LicenseResult
        {
            Outcome = LicenseOutcome.Denied,
            Error = reply.Error,
            Message = reply.Message != "" ? reply.Message : "Сайт не подтвердил подписку.",
            BuyUrl = reply.BuyUrl,
            ForgottenUrl = reply.ForgottenUrl,
        };
    }

    private void Forget(bool keepToken)
    {
        Current = null;
        _deadlineTick = 0;
        _budgetTick = 0;
        _stored.License = "";
        _stored.Sig = "";
        // -1 marks the meter as unset so the next offline start derives it from the proof again.
        _stored.OfflineLeft = -1;
        if (!keepToken)
        {
            _stored.Token = "";
        }
        Save();
    }

    private static LicenseResult Offline(string message) => new() { Outcome = LicenseOutcome.Offline, Message = message };
    private static LicenseResult Denied(string error, string message) => new() { Outcome = LicenseOutcome.Denied, Error = error, Message = message };

    private sealed class Reply
    {
        public bool Ok;
        public string Error = "";
        public string Message = "";
        public string BuyUrl = "";
        public string ForgottenUrl = "";
        public string Token = "";
        public string License = "";
        public string Sig = "";
    }

    /// <summary>Returns null when the site could not be reached or did not answer like our API.</summary>
    private async Task<Reply?> PostAsync(string action, Dictionary<string, string> form)
    {
        try
        {
            using var response = await _http.PostAsync(
                _server + "index.php?route=extension/module/zalrarel_license/" + action,
                new FormUrlEncodedContent(form));
            // A site reply is small. More means something other than our site answered.
            if (response.Content.Headers.ContentLength > MaxReplyBytes)
            {
                return null;
            }
            // Throws past 1 MiB; that HttpRequestException is caught below and the call counts as
            // unreachable.
            await response.Content.LoadIntoBufferAsync(MaxReplyBytes);
            var text = await response.Content.ReadAsStringAsync();
            // Body is read before the status check so the connection is drained; a non-success
            // status still means no usable reply.
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // No ok flag at all means this is not our API, it is a stub, a mirror, or anything else — don't throw away the saved proof.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("ok", out var ok))
            {
                return null;
            }
            return new Reply
            {
                Ok = ok.ValueKind == JsonValueKind.True,
                Error = Str(root, "error"),
                Message = Str(root, "message"),
                BuyUrl = Str(root, "buy_url"),
                ForgottenUrl = Str(root, "forgotten_url"),
                Token = Str(root, "token"),
                License = Str(root, "license"),
                Sig = Str(root, "sig"),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            return null;
        }
    }

    private const long MaxReplyBytes = 1024 * 1024;
    internal static string Str(JsonElement r, string name) => r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Missing, non-numeric or out-of-range values read as 0.
    /// </summary>
    internal static long Num(JsonElement r, string name) =>
        r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    private static long NowUnix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>The Windows machine identifier — readable without rights; failing that, the computer name as a stand-in.</summary>
    private static string MakeDeviceId()
    {
        string raw;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // The 64-bit view is used so a 32-bit process reads the same value as a 64-bit one.
            raw = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (Exception)
        {
            raw = "";
        }
        if (raw == "")
        {
            raw = "name:" + Environment.MachineName;
        }
        // Trimmed and lowercased before hashing so case or spacing differences give the same ID;
        // the prefix versions the scheme.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("zalrarel-device-v1|" + raw.Trim().ToLowerInvariant())));
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_file))
            {
                return;
            }
            using var doc = JsonDocument.Parse(Dpapi.Unprotect(File.ReadAllBytes(_file)));
            var r = doc.RootElement;
            _stored = new Stored
            {
                Token = Str(r, "token"),
                Email = Str(r, "email"),
                License = Str(r, "license"),
                Sig = Str(r, "sig"),
                LastSeen = Num(r, "last_seen"),
                OfflineLeft = r.TryGetProperty("offline_left", out var o) && o.TryGetInt64(out var n) ? n : -1,
            };
        }
        catch (Exception)
        {
            // An unreadable, foreign-account or corrupt file is treated as signed out rather than
            // failing startup.
            _stored = new Stored();
        }
    }

    private void Save()
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["token"] = _stored.Token,
            ["email"] = _stored.Email,
            ["license"] = _stored.License,
            ["sig"] = _stored.Sig,
            ["last_seen"] = _stored.LastSeen,
            ["offline_left"] = _stored.OfflineLeft,
        });
        var dir = Path.GetDirectoryName(_file)!;
        Directory.CreateDirectory(dir);
        // Written to a side file and then moved over, so a crash mid-write leaves the previous
        // file intact.
        var tmp = _file + ".tmp";
        File.WriteAllBytes(tmp, Dpapi.Protect(json));
        File.Move(tmp, _file, true);
    }

    private sealed class Stored
    {
        public string Token = "";
        public string Email = "";
        public string License = "";
        public string Sig = "";
        public long LastSeen;
        public long OfflineLeft = -1;
    }

    // Windows data protection — without it another Windows user could copy the seat from
    // our settings file. CryptProtectData encrypts the data with the key of this Windows account.
    private static class Dpapi
    {
        public static byte[] Protect(byte[] data) => Run(data, protect: true);
        public static byte[] Unprotect(byte[] data) => Run(data, protect: false);

        private static byte[] Run(byte[] data, bool protect)
        {
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            // Both buffers stay pinned for the native call, since the blobs pass raw addresses.
            var entropyPin = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
            try
            {
                var input = new Blob { Size = data.Length, Data = pin.AddrOfPinnedObject() };
                var entropy = new Blob { Size = Entropy.Length, Data = entropyPin.AddrOfPinnedObject() };
                var ok = protect
                    ? CryptProtectData(ref input, "ZALRAREL", ref entropy, 0, 0, CryptProtectUiForbidden, out var output)
                    : CryptUnprotectData(ref input, 0, ref entropy, 0, 0, CryptProtectUiForbidden, out output);
                if (!ok)
                {
                    // Unprotect failures reach Load, which treats them as an empty store.
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                try
                {
                    var result = new byte[output.Size];
                    Marshal.Copy(output.Data, result, 0, output.Size);
                    return result;
                }
                finally
                {
                    // The output buffer is allocated by the system and must be released with
                    // LocalFree after copying.
                    LocalFree(output.Data);
                }
            }
            finally
            {
                pin.Free();
                entropyPin.Free();
            }
        }

        private const int CryptProtectUiForbidden = 0x1;
        /// <summary>
        /// Changing these bytes makes every existing settings file undecryptable, which signs
        /// everyone out.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("zalrarel-konverter-license-v1");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Blob
        {
            public int Size;
            public IntPtr Data;
        }

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(ref Blob input, string description, ref Blob entropy,
            IntPtr reserved, IntPtr prompt, int flags, out Blob output);

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, ref Blob entropy,
            IntPtr reserved, IntPtr prompt, int flags, out Blob output);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr mem);
    }
}
