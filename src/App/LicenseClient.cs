/*
 * Calls license endpoints on a Supabase backend for a signed-in session: RPC functions that report
 * or update license and trial status, and an edge function that starts an upgrade checkout. Every
 * request goes through SendAuthorizedAsync, which refreshes the session token first, adds the anon
 * key and bearer token, and retries once after a 401. Callers receive the raw response with its
 * body already read and must dispose the response. Network failures, auth failures and non-success
 * responses are rethrown as LicenseException, and running out of trial missions becomes
 * TrialExhaustedException.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace BravoMex;

public static class LicenseClient
{
    /// <summary>
    /// One shared client serves every call. Its 15-second timeout surfaces as
    /// TaskCanceledException, which the send step turns into the network-unreachable message.
    /// </summary>
    private static readonly HttpClient s_httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    public const string UpgradePlanCode = "drone_nation_lifetime";

    public static async Task<LicenseStatus> EnsureLicenseAsync(SupabaseCredentials credentials, SupabaseSession session)
        => await CallRpcAsync(credentials, session, "ensure_license_row");

    public static async Task<LicenseStatus> ConsumeTrialMissionAsync(SupabaseCredentials credentials, SupabaseSession session)
    {
        try
        {
            return await CallRpcAsync(credentials, session, "consume_trial_mission");
        }
        catch (LicenseException exception) when (exception.Message.Contains("trial_exhausted"))
        {
            throw new TrialExhaustedException();
        }
    }

    internal static async Task<(HttpResponseMessage Response, string Body)> SendAuthorizedAsync(
        SupabaseCredentials credentials,
        SupabaseSession session,
        string path,
        string jsonBody = "{}",
        HttpMethod? method = null,
        string? prefer = null)
    {
        // The loop runs at most twice. Attempt 0 uses the current token, and a 401 leads to
        // attempt 1, which forces a token refresh. A second 401 is returned to the caller
        // unchanged.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await SupabaseAuthClient.EnsureFreshAsync(credentials, session, forceRefresh: attempt > 0);
            }
            catch (SupabaseAuthException exception)
            {
                throw new LicenseException(exception.Message);
            }

            // Trimming the trailing slash keeps a base URL that ends in "/" from producing "//"
            // when it is joined with a path that starts with "/".
            using var request = new HttpRequestMessage(method ?? HttpMethod.Post, credentials.Url.TrimEnd('/') + path);
            request.Headers.Add("apikey", credentials.AnonKey);
            request.Headers.Add("Authorization", $"Bearer {session.AccessToken}");
            if (prefer != null)
            {
                request.Headers.Add("Prefer", prefer);
            }
            // GET requests carry no body. Other methods default to POST and send jsonBody, which
            // is "{}" unless the caller passes one.
            if (request.Method != HttpMethod.Get)
            {
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response;
            string responseBody;
            try
            {
                response = await s_httpClient.SendAsync(request);
                responseBody = await response.Content.ReadAsStringAsync();
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                throw new LicenseException(Localization.T("error.license_network_unreachable"));
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                // The rejected response must be disposed here, because only the response that is
                // returned becomes the caller's to dispose.
                response.Dispose();
                continue;
            }

            return (response, responseBody);
        }
    }

    private static async Task<LicenseStatus> CallRpcAsync(SupabaseCredentials credentials, SupabaseSession session, string functionName)
    {
        var (response, body) = await SendAuthorizedAsync(credentials, session, $"/rest/v1/rpc/{functionName}");
        using (response)
        {
            // The unparsed body becomes the message, and ConsumeTrialMissionAsync inspects that
            // text.
            if (!response.IsSuccessStatusCode)
            {
                throw new LicenseException(body);
            }
            try
            {
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // Missing fields fall back to defaults, so an empty object {} gives IsPro false
                // and TrialMissionsUsed 0.
                return new LicenseStatus
                {
                    IsPro = root.TryGetProperty("is_pro", out var isPro) && isPro.GetBoolean(),
                    TrialMissionsUsed = root.TryGetProperty("trial_missions_used", out var used) ? used.GetInt32() : 0,
                };
            }
            catch (JsonException)
            {
                throw new LicenseException(Localization.T("error.license_bad_response"));
            }
        }
    }

    public static async Task<string> CreateUpgradeCheckoutAsync(SupabaseCredentials credentials, SupabaseSession session)
    {
        var (response, body) = await SendAuthorizedAsync(
            credentials,
            session,
            "/functions/v1/billing-checkout",
            JsonSerializer.Serialize(new { planCode = UpgradePlanCode }));
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // ErrorText reduces a JSON error body to its "error" string where one is present.
                throw new LicenseException($"Gagal membuat transaksi pembayaran: {ErrorText(body)}");
            }
            try
            {
                using var document = JsonDocument.Parse(body);
                if (!document.RootElement.TryGetProperty("redirect_url", out var redirectUrl))
                {
                    throw new LicenseException("Respon server tidak berisi redirect_url.");
                }
                return redirectUrl.GetString()!;
            }
            catch (JsonException)
            {
                throw new LicenseException(Localization.T("error.license_bad_response"));
            }
        }
    }

    /// <summary>
    /// Returns the "error" string from a JSON object body, otherwise the whole body. For example,
    /// {"error":"x"} gives x, while plain text or {"error":5} is returned unchanged.
    /// </summary>
    private static string ErrorText(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String)
            {
                return error.GetString()!;
            }
        }
        catch (JsonException)
        {
            // Respons bukan JSON yang dikenali; tampilkan mentah di bawah.
        }
        return body;
    }
}
