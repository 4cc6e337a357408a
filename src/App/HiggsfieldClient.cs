/*
 * Requests an image from a remote text-to-image service and returns the URL of the first rendered
 * image. Credentials come from a JSON file next to the executable. GenerateImageAsync checks them
 * and the prompt, then SubmitAsync posts the prompt and returns a status URL, which
 * PollUntilCompleteAsync polls every two seconds until it sees a terminal status or runs out of
 * attempts. Every request goes through one shared HttpClient and carries the key id and secret in
 * the Authorization header. Rejected requests, the absence of the fields it checks, failure
 * statuses and timeouts are reported as HiggsfieldGenerationException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BravoMex
{
    /// <summary>
    /// Key id and secret pair. Load returns an unconfigured instance instead of throwing when the
    /// file is missing or cannot be read.
    /// </summary>
    public class HiggsfieldCredentials
    {
        public string ApiKeyId { get; set; } = "";
        public string ApiKeySecret { get; set; } = "";

        /// <summary>
        /// Whitespace-only values count as missing, so GenerateImageAsync refuses such credentials
        /// before sending any request.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKeyId) && !string.IsNullOrWhiteSpace(ApiKeySecret);

        public static HiggsfieldCredentials Load()
        {
            // The file is resolved against the application's base directory, so the current
            // working directory has no effect.
            var path = Path.Combine(AppContext.BaseDirectory, "higgsfield.local.json");
            if (!File.Exists(path))
            {
                return new HiggsfieldCredentials();
            }
            try
            {
                // Case-insensitive matching lets keys such as "apiKeyId" or "apikeyid" fill the
                // properties; a JSON null document also falls back to empty credentials.
                return JsonSerializer.Deserialize<HiggsfieldCredentials>(File.ReadAllText(path), new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                }) ?? new HiggsfieldCredentials();
            }
            catch
            {
                // Any exception from reading or parsing, including malformed JSON, yields empty
                // credentials, so the problem later shows up as "not configured".
                return new HiggsfieldCredentials();
            }
        }
    }

    public class HiggsfieldGenerationException : Exception
    {
        public HiggsfieldGenerationException(string message) : base(message) { }
    }

    /// <summary>
    /// Higgsfield's REST API is asynchronous: submit a prompt, then poll status_url until
    /// the render finishes, then read the image URL out of the same response shape.
    /// </summary>
    public static class HiggsfieldClient
    {
        /// <summary>
        /// One client is reused for the submit request and every poll request.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient();

        private const string BaseUrl = "https://api.higgsfield.ai";
        /// <summary>
        /// An environment variable overrides the base URL when it is set; only an unset (null)
        /// variable falls back, so an empty value is still used as the prefix.
        /// </summary>
        private static readonly string ApiUrl = Environment.GetEnvironmentVariable("NORRIMEX_HIGGSFIELD_URL") ?? BaseUrl;
        private const string TextToImageEndpoint = "/higgsfield-ai/soul/v2/standard";
        private const int PollIntervalMs = 2000;
        /// <summary>
        /// 60 attempts with a 2000 ms delay before each gives about 120 s of waiting, plus the time
        /// each status request takes.
        /// </summary>
        private const int MaxPollAttempts = 60; // ~2 minutes

        public static async Task<string> GenerateImageAsync(HiggsfieldCredentials credentials, string prompt, CancellationToken cancellationToken = default)
        {
            if (credentials == null || !credentials.IsConfigured)
            {
                throw new HiggsfieldGenerationException("Higgsfield API key belum diisi di higgsfield.local.json.");
            }
            if (string.IsNullOrWhiteSpace(prompt))
            {
                throw new HiggsfieldGenerationException("Prompt tidak boleh kosong.");
            }

            // Submitting has to finish first because polling needs the status URL from its
            // response.
            var statusUrl = await SubmitAsync(credentials, prompt, cancellationToken);
            return await PollUntilCompleteAsync(credentials, statusUrl, cancellationToken);
        }

        private static async Task<string> SubmitAsync(HiggsfieldCredentials credentials, string prompt, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl + TextToImageEndpoint);
            // Both halves of the key go in one header value, formatted as "Key id:secret".
            request.Headers.Add("Authorization", $"Key {credentials.ApiKeyId}:{credentials.ApiKeySecret}");
            // The anonymous object serializes to a JSON body with a single "prompt" field.
            request.Content = new StringContent(JsonSerializer.Serialize(new { prompt = prompt }), Encoding.UTF8, "application/json");

            using var response = await s_httpClient.SendAsync(request, cancellationToken);
            // The body is read before the status check so that a rejection message can include the
            // server's response text.
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HiggsfieldGenerationException($"Higgsfield menolak permintaan ({(int)response.StatusCode}): {body}");
            }

            using var json = JsonDocument.Parse(body);
            // Only the presence of status_url is checked; its string is later used unchanged as
            // the absolute polling URL.
            if (!json.RootElement.TryGetProperty("status_url", out var statusUrlElement))
            {
                throw new HiggsfieldGenerationException("Respon Higgsfield tidak berisi status_url.");
            }
            return statusUrlElement.GetString();
        }

        private static async Task<string> PollUntilCompleteAsync(HiggsfieldCredentials credentials, string statusUrl, CancellationToken cancellationToken)
        {
            for (int attempt = 0; attempt < MaxPollAttempts; attempt++)
            {
                // The wait comes before each request, so the first status check happens about 2 s
                // after submission; cancelling during the wait raises the cancellation exception,
                // not HiggsfieldGenerationException.
                await Task.Delay(PollIntervalMs, cancellationToken);

                using var request = new HttpRequestMessage(HttpMethod.Get, statusUrl);
                request.Headers.Add("Authorization", $"Key {credentials.ApiKeyId}:{credentials.ApiKeySecret}");

                using var response = await s_httpClient.SendAsync(request, cancellationToken);
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HiggsfieldGenerationException($"Gagal cek status ({(int)response.StatusCode}): {body}");
                }

                using var json = JsonDocument.Parse(body);
                // GetProperty throws if the response has no "status" field, which ends polling
                // early.
                var status = json.RootElement.GetProperty("status").GetString();
                switch (status)
                {
                    case "completed":
                        var images = json.RootElement.GetProperty("images");
                        if (images.GetArrayLength() == 0)
                        {
                            throw new HiggsfieldGenerationException("Higgsfield selesai tapi tidak mengembalikan gambar.");
                        }
                        // Only the first image's URL is returned, even when the array holds
                        // several.
                        return images[0].GetProperty("url").GetString();
                    case "failed":
                        // The error value is rendered with ToString, so a non-string JSON error
                        // appears as its raw text.
                        throw new HiggsfieldGenerationException("Generate gagal: " + (json.RootElement.TryGetProperty("error", out var err) ? err.ToString() : "unknown error"));
                    case "nsfw":
                        throw new HiggsfieldGenerationException("Hasil ditolak karena terdeteksi konten NSFW. Coba ubah prompt.");
                    case "canceled":
                        throw new HiggsfieldGenerationException("Permintaan dibatalkan.");
                    default:
                        break; // Any other status: keep polling.
                }
            }

            // This is reached only after all 60 responses reported a non-terminal status.
            throw new HiggsfieldGenerationException("Timeout menunggu hasil dari Higgsfield (>2 menit).");
        }
    }
}
