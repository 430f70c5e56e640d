using System.Security.Cryptography;
using System.Text.Json;

namespace Konverter;

/// <summary>The site's signed proof: whose it is, for which program and computer, and until when (unix seconds).</summary>
public sealed class LicenseInfo
{
    public string Email { get; init; } = "";
    public string Program { get; init; } = "";
    public string Device { get; init; } = "";
    public long Until { get; init; }
    public long CheckBy { get; init; }
}

public static class SiteLicense
{
    /// <summary>
    /// Checks the site's signature over the license bytes (SHA-256, PKCS#1 v1.5) before reading
    /// anything of them. Null on any failure.
    /// </summary>
    public static LicenseInfo? Read(RSA key, string licenseB64, string sigB64)
    {
        try
        {
            var license = Convert.FromBase64String(licenseB64);
            var sig = Convert.FromBase64String(sigB64);
            if (!key.VerifyData(license, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            using var doc = JsonDocument.Parse(license);
            var r = doc.RootElement;
            return new LicenseInfo
            {
                Program = LicenseService.Str(r, "program"),
                Device = LicenseService.Str(r, "device"),
                Email = LicenseService.Str(r, "email"),
                Until = LicenseService.Num(r, "until"),
                CheckBy = LicenseService.Num(r, "check_by"),
            };
        }
        catch (Exception)
        {
            return null;
        }
    }
}
