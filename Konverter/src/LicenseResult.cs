/*
 * Carries the server's verdict on a stored key, one of Ok, Denied or Offline, plus error text, two
 * links and optional details.
 */
namespace Konverter;

public enum LicenseOutcome { Ok, Denied, Offline }

/// <summary>Server's answer about a stored key.</summary>
public sealed class LicenseResult
{
    public LicenseOutcome Outcome { get; init; }
    public string Error { get; init; } = "";
    public string Message { get; init; } = "";
    public string BuyUrl { get; init; } = "";
    public string ForgottenUrl { get; init; } = "";
    public LicenseInfo? Info { get; init; }
}
