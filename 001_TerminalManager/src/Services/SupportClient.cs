using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static TerminalManager.Localization.LocalizationService;

namespace TerminalManager.Services
{
    /// <summary>
    /// Sends a support report to the FenneNex portal.
    /// </summary>
    public static class SupportClient
    {
        /// <summary>
        /// One shared client for every send; three minutes is its timeout for each request.
        /// </summary>
        private static readonly HttpClient Http = new(CloudCertPinning.CreateHandler())
        { Timeout = TimeSpan.FromMinutes(3) };

        /// <summary>The outcome of a send attempt. Every attempt produces a result;
        /// none of them leaves the dialog waiting on its timeout.</summary>
        public sealed record Result(bool Sent, string? TicketId, string? Error);

        /// <summary>
        /// Posts the report to the credentialed portal endpoint. Reads the API
        /// token from settings at send time.
        /// </summary>
        public static async Task<Result> SendAsync(SupportReport.Envelope envelope, CancellationToken ct = default)
        {
            // Settings are read again on every send, so a changed URL or token applies without a
            // restart.
            string baseUrl;
            string token;
            try
            {
                var settings = SettingsService.Load();
                baseUrl = string.IsNullOrWhiteSpace(settings.BraromexCloudPortalUrl)
                    ? "https://fennenex.example" : settings.BraromexCloudPortalUrl.Trim();
                token = settings.GetBraromexCloudApiToken() ?? "";
            }
            catch
            {
                // Unreadable settings fall back to the default portal with no token, and the send
                // is still tried.
                baseUrl = "https://fennenex.example";
                token = "";
            }

            // A trailing slash on the configured URL is trimmed, so the path does not get a double
            // slash.
            using var request = new HttpRequestMessage(HttpMethod.Post,
                baseUrl.TrimEnd('/') + "/api/support/report")
            { Content = new StringContent(envelope.Json.ToJsonString(), Encoding.UTF8, "application/json") };
            try
            {
                // Never on the URL: the token would leak into every log
                // that records a request line.
                if (token.Length > 0)
                    request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);

                using var response = await Http.SendAsync(request, ct).ConfigureAwait(false);
                // The body is read whatever the status, since a refusal may still carry a message.
                var body = ParseObject(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                if (response.IsSuccessStatusCode)
                {
                    // A success without an id counts as not sent, so the caller never shows an
                    // empty number.
                    var id = body?["id"]?.GetValue<string>();
                    return string.IsNullOrWhiteSpace(id)
                        ? new Result(false, null, T("The server accepted the report but did not return a number."))
                        : new Result(true, id, null);
                }
                var message = body?["message"]?.GetValue<string>();
                return new Result(false, null,
                    string.IsNullOrWhiteSpace(message) ? T("The server refused the report ({0}).", (int)response.StatusCode) : message);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new Result(false, null, T("Sending timed out."));
            }
            catch (Exception ex)
            {
                return new Result(false, null, ex.Message);
            }
        }

        /// <summary>
        /// Reads the server's JSON answer. A body that is not an object — an
        /// HTML error page, say — reads as empty instead of failing the send.
        /// </summary>
        private static JsonObject? ParseObject(string body)
        {
            try { return JsonNode.Parse(body) as JsonObject; }
            catch { return null; }
        }

        /// <summary>
        /// A report that cannot be sent is still worth something: the same text
        /// a person looks at in the dialog lands in a file they can forward.
        /// </summary>
        public static void SaveToFile(SupportReport.Envelope envelope, string path)
        {
            var sb = new StringBuilder();
            sb.Append(SupportReport.ToPreview(envelope));
            sb.Append("\n\n── ").Append(T("Send this file to support@fennenex.example")).Append(" ──\n\n");
            sb.Append(envelope.ToJson());
            // UTF-8 without a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Local time, down to the second, so two saves in the same second propose the same name.
        /// </summary>
        public static string SuggestedFileName(SupportReport.Envelope envelope)
            => "fennenex-report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
    }
}
