/*
 * Tests LicenseService against a Listener acting as the licence site, and SiteLicense.Read against
 * a freshly made RSA key. The tests cover a refused sign-in, how refresh errors map to Offline or
 * Denied while the token is kept, and how bad signatures or bad base64 are refused.
 */
using System.Security.Cryptography;

namespace Konverter;

public class LicenseTests
{
    [Fact]
    public async Task RefusedLoginLeavesSignedOut()
    {
        var file = Path.Combine(ConvertTests.Temp(), "license.dat");
        var asked = "";
        // The handler records the request path and query, so the route the service called can be
        // checked.
        using var site = new Listener((path, _, _) =>
        {
            asked = path;
            return (200, "application/json",
                """{"ok":false,"error":"no_subscription","message":"Нет подписки","buy_url":"https://buy.example/"}"""u8.ToArray());
        });

        var r = await new LicenseService(site.Url, file).LoginAsync("me@example.com", "pw");

        Assert.EndsWith("zalrarel_license/login", asked);
        Assert.Equal((LicenseOutcome.Denied, "Нет подписки", "https://buy.example/"), (r.Outcome, r.Message, r.BuyUrl));
        var again = new LicenseService(site.Url, file);
        // The store file exists after the refused sign-in, yet a new service reading it has no
        // token and an empty proof.
        Assert.True(File.Exists(file));
        Assert.Equal((false, ("", "")), (again.HasToken, again.Proof));
        var start = await again.StartAsync();
        // Starting without a token is refused locally with the error "signed_out".
        Assert.Equal((LicenseOutcome.Denied, "signed_out"), (start.Outcome, start.Error));
        // FreePort gives a port that nothing listens on, so the sign-in can't connect and comes
        // back as Offline.
        var offline = await new LicenseService($"http://127.0.0.1:{Listener.FreePort()}/", file).LoginAsync("me@example.com", "pw");
        Assert.Equal(LicenseOutcome.Offline, offline.Outcome);
    }

    [Theory]
    [InlineData("unavailable", LicenseOutcome.Offline)]
    [InlineData("too_many_attempts", LicenseOutcome.Offline)]
    [InlineData("expired", LicenseOutcome.Denied)]
    public async Task RefreshCountsABusySiteOffline(string error, LicenseOutcome outcome)
    {
        var file = Path.Combine(ConvertTests.Temp(), "license.dat");
        // The data-protection stand-in keeps the bytes as they are, so a signed-in store is plain JSON here.
        File.WriteAllText(file, $$"""{"token":"{{new string('t', 64)}}"}""");
        using var site = new Listener((_, _, _) => (200, "application/json", System.Text.Encoding.UTF8.GetBytes($$"""{"ok":false,"error":"{{error}}"}""")));
        var license = new LicenseService(site.Url, file);

        Assert.Equal(outcome, (await license.RefreshAsync()).Outcome);
        // The token survives in all three cases, including "expired", which maps to Denied.
        Assert.True(license.HasToken);
    }

    [Fact]
    public void SiteLicenseRefusesABadSignature()
    {
        using var key = RSA.Create(2048);
        var license = Convert.ToBase64String("""{"program":"konverter","device":"d","email":"e","until":9999999999,"check_by":9999999999}"""u8);
        // The signature has the length of a 2048-bit RSA signature, but this key never made it, so
        // verification fails and Read returns null.
        Assert.Null(SiteLicense.Read(key, license, Convert.ToBase64String(new byte[256])));
        // Invalid base64 throws inside Read, and the catch turns that into null.
        Assert.Null(SiteLicense.Read(key, "not base64", "x"));
    }
}
