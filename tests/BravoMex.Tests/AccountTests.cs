/*
 * Exercises sign-in, session persistence, the licence and checkout calls, and image generation.
 * Some tests run the program with a test switch and read its printed output. Others call the
 * client classes directly against a FakeServer, whose handler maps each request to a status code
 * and a body. Tests share on-disk state: the settings files next to the test binaries and the
 * session file under LocalApplicationData. Any test that breaks a settings file therefore puts it
 * back in a finally block.
 */
using BravoMex;

namespace BravoMex.Tests;

/// <summary>Sign-in, session restore, licence and checkout, through the stand-in and the program's own commands.</summary>
public class AccountTests
{
    /// <summary>
    /// The session is persisted here between runs. Tests check that the file is gone to prove that
    /// sign-out and a rejected refresh delete it.
    /// </summary>
    private static string SessionFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriMexMapper", "session.dat");

    [Fact]
    public void MissingOrBrokenSettings_LeaveSignInUnconfigured()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "supabase.local.json");
        // The real settings are read first so the finally block can restore them. Otherwise every
        // later test that signs in would find sign-in unconfigured.
        var saved = File.ReadAllText(file);
        try
        {
            // Unparsable JSON must count as unconfigured rather than throw, and so must a missing
            // file, two lines down.
            File.WriteAllText(file, "{ not json");
            Assert.False(SupabaseCredentials.Load().IsConfigured);
            File.Delete(file);
            Assert.False(SupabaseCredentials.Load().IsConfigured);
            // The program's own --supabase-test path reports the missing file in its output
            // instead of crashing.
            Assert.Contains("FAILED: supabase.local.json", StandIn.RunProgram("--supabase-test"));
            // Constructing the sign-in gate with no usable settings must not throw.
            using var gate = new AuthGateForm();
        }
        finally
        {
            File.WriteAllText(file, saved);
        }
        // Once the file is back, loading succeeds again for the tests that follow.
        Assert.True(SupabaseCredentials.Load().IsConfigured);
    }

    [Fact]
    public void SupabaseTest_SignsInThroughTheBrowser()
    {
        var output = StandIn.RunProgram("--supabase-test");
        Assert.Contains("SUCCESS", output);
        // The user line is matched only up to the opening parenthesis, so the id printed after it
        // is not pinned.
        Assert.Contains("User: pilot@standin.local (", output);
    }

    [Fact]
    public void SessionSelfTest_EveryLinePasses()
    {
        var file = Path.GetTempFileName();
        // The self-test writes one result line per check into the given file. Exactly eight lines,
        // each starting with PASS, means every check ran and none failed.
        StandIn.RunProgram("--session-selftest", file);
        var lines = File.ReadAllLines(file);
        Assert.Equal(8, lines.Length);
        Assert.All(lines, l => Assert.StartsWith("PASS", l));
    }

    [Fact]
    public async Task SignIn_IsRestoredOnRestart_AndSignOutForgetsIt()
    {
        var session = await StandIn.SignInAsync();
        // Restoring from disk must give the same user as the sign-in that saved it, with an access
        // token present.
        var restored = await SupabaseAuthClient.TryRestoreSessionAsync(StandIn.Credentials);
        Assert.Equal(session.User!.Id, restored!.User!.Id);
        Assert.NotNull(restored.AccessToken);
        // Signing out must delete the saved session file, not only end the server session.
        await SupabaseAuthClient.SignOutAsync(StandIn.Credentials, restored);
        Assert.False(File.Exists(SessionFile));
        // With nothing saved and empty credentials, restore returns null rather than throwing.
        Assert.Null(await SupabaseAuthClient.TryRestoreSessionAsync(new SupabaseCredentials()));
    }

    [Fact]
    public async Task RefusedCodeExchange_IsAnAuthError_AndRejectedRefreshClearsTheSavedSession()
    {
        _ = StandIn.BaseUrl; // the browser stand-in on PATH
        // The authorize request is redirected back to the caller's redirect_to with a code. Every
        // other request, including the code exchange, gets a 400 invalid_grant body.
        using (var refusing = new FakeServer(r => r.Url.AbsolutePath == "/auth/v1/authorize"
            ? (302, r.QueryString["redirect_to"] + "?code=abc")
            : (400, "{\"error\":\"invalid_grant\"}")))
        {
            // ThrowsAnyAsync also accepts subclasses of SupabaseAuthException. The server's error
            // text must survive into the message.
            var error = await Assert.ThrowsAnyAsync<SupabaseAuthException>(() => SupabaseAuthClient.SignInWithGoogleAsync(refusing.Credentials));
            Assert.Contains("invalid_grant", error.Message);
        }
        // A saved session whose refresh token the server never issued. Restore must try the
        // refresh, be refused, return null and delete the file.
        SessionStore.Save(new SupabaseSession { RefreshToken = "never-issued", User = new SupabaseUser { Id = "u" } });
        Assert.Null(await SupabaseAuthClient.TryRestoreSessionAsync(StandIn.Credentials));
        Assert.False(File.Exists(SessionFile));
    }

    [Fact]
    public async Task SendAuthorized_RefreshesOnceAfter401()
    {
        // The token endpoint always issues access token "fresh". Any other request succeeds only
        // with that bearer token and otherwise gets 401.
        using var server = new FakeServer(r => r.Url.AbsolutePath.StartsWith("/auth/v1/token")
            ? (200, "{\"access_token\":\"fresh\",\"refresh_token\":\"r2\",\"expires_in\":3600,\"user\":{\"id\":\"u\",\"email\":\"e\"}}")
            : r.Headers["Authorization"] == "Bearer fresh" ? (200, "{\"is_pro\":false,\"trial_missions_used\":0}") : (401, "{}"));
        // The token is wrong but its expiry is an hour away, so nothing prompts a refresh before
        // the call; only the 401 can.
        var session = new SupabaseSession { AccessToken = "stale", AccessTokenExpiresUtc = DateTime.UtcNow.AddHours(1), RefreshToken = "r1", User = new SupabaseUser { Id = "u" } };
        var status = await LicenseClient.EnsureLicenseAsync(server.Credentials, session);
        Assert.True(status.TrialAvailable);
        Assert.Equal("fresh", session.AccessToken);
        // Exactly one token request: after the 401 the client refreshes once and retries, rather
        // than looping.
        Assert.Equal(1, server.Requests.Count(r => r.Contains("/auth/v1/token")));
        // Clears any session written during the refresh so it cannot reach the restore tests.
        SessionStore.Clear();
    }

    [Fact]
    public void LicenseTest_ReportsNotProAndTheRefusedTrial()
    {
        var output = StandIn.RunProgram("--license-test");
        // The licence check reports one trial mission used and none left. The next line shows that
        // using the trial then throws TrialExhaustedException.
        Assert.Contains("is_pro=False trial_missions_used=1 trial_available=False", output);
        Assert.Contains("TrialExhaustedException thrown", output);
    }

    [Fact]
    public void CheckoutTest_PrintsTheUnpaidPaymentPage()
    {
        var output = StandIn.RunProgram("--checkout-test");
        Assert.Contains("SUCCESS", output);
        // The unpaid payment page must live under /pay/ on StandIn.BaseUrl.
        Assert.Contains("Redirect URL: " + StandIn.BaseUrl + "/pay/", output);
    }

    [Theory]
    [InlineData(200, "not json", "error.license_bad_response")]
    [InlineData(500, "{\"error\":\"midtrans down\"}", "midtrans down")]
    [InlineData(200, "{\"token\":\"t\"}", "redirect_url")]
    public async Task Checkout_ErrorPaths(int status, string body, string expected)
    {
        // Every request gets the same answer, so each case isolates one failure: an unparsable
        // 200, a 500 whose error text is passed through, and a 200 whose JSON lacks the redirect
        // URL.
        using var server = new FakeServer(r => (status, body));
        var session = new SupabaseSession { AccessToken = "a", AccessTokenExpiresUtc = DateTime.UtcNow.AddHours(1), User = new SupabaseUser { Id = "u" } };
        var error = await Assert.ThrowsAsync<LicenseException>(() => LicenseClient.CreateUpgradeCheckoutAsync(server.Credentials, session));
        // Expected values starting with "error." are localization keys and are translated before
        // comparing. The others are matched literally, e.g. "midtrans down" taken from the 500
        // body.
        Assert.Contains(expected.StartsWith("error.") ? Localization.T(expected) : expected, error.Message);
    }

    [Fact]
    public void HiggsfieldTest_GeneratesThroughTheStandIn_AndReportsRefusals()
    {
        var output = StandIn.RunProgram("--higgsfield-test", "a drone icon");
        Assert.Contains("Prompt: a drone icon", output);
        Assert.Contains("SUCCESS", output);
        Assert.Contains("Image URL: " + StandIn.BaseUrl + "/images/", output);
        // An empty prompt fails with the program's validation message.
        Assert.Contains("FAILED: Prompt tidak boleh kosong.", StandIn.RunProgram("--higgsfield-test", ""));

        var file = Path.Combine(AppContext.BaseDirectory, "higgsfield.local.json");
        // Saved so the finally block can restore the working credentials for later runs.
        var saved = File.ReadAllText(file);
        try
        {
            File.WriteAllText(file, "{\"apiKeyId\":\"made-up\",\"apiKeySecret\":\"wrong\"}");
            // Rejected credentials put the 401 status and the server's body into the failure line.
            // A missing file gives the not-filled-in message instead.
            Assert.Contains("FAILED: Higgsfield menolak permintaan (401): {\"detail\": \"Invalid API key\"}", StandIn.RunProgram("--higgsfield-test", "a drone icon"));
            File.Delete(file);
            Assert.Contains("FAILED: higgsfield.local.json belum diisi", StandIn.RunProgram("--higgsfield-test", "a drone icon"));
        }
        finally
        {
            File.WriteAllText(file, saved);
        }
    }

    [Theory]
    [InlineData("{\"status\":\"failed\",\"error\":\"gpu\"}", "Generate gagal: gpu")]
    [InlineData("{\"status\":\"nsfw\"}", "NSFW")]
    [InlineData("{\"status\":\"canceled\"}", "dibatalkan")]
    [InlineData("{\"status\":\"completed\",\"images\":[]}", "tidak mengembalikan gambar")]
    public async Task Higgsfield_StatusBranches(string statusBody, string expected)
    {
        using var server = new FakeServer(r => (200, statusBody));
        // PollUntilCompleteAsync is private and static, so it is found and invoked by reflection
        // with credentials, a status URL and a token.
        var poll = typeof(HiggsfieldClient).GetMethod("PollUntilCompleteAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var task = (Task<string>)poll.Invoke(null, new object[] { new HiggsfieldCredentials { ApiKeyId = "i", ApiKeySecret = "s" }, server.Url + "/status", CancellationToken.None })!;
        // The returned task is awaited inside ThrowsAsync so its exception is observed there. A
        // failed, nsfw, canceled, or completed-but-imageless status each ends polling with a
        // message naming the cause.
        var error = await Assert.ThrowsAsync<HiggsfieldGenerationException>(() => task);
        Assert.Contains(expected, error.Message);
    }
}
