using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MibeZa.Core.Net
{
    /// <summary>
    /// Active revocation of a key: every entry node runs an agent on this
    /// port that expires a specific public key on demand.
    /// </summary>
    public static class NodeKick
    {
        public const int Port = 51820;

        /// <summary>
        /// One shared client with the proxy turned off, so requests go straight to the node.
        /// Connecting is limited to 3 s and the whole request to 8 s.
        /// </summary>
        private static readonly HttpClient Http = new(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
        }) { Timeout = TimeSpan.FromSeconds(8) };

        public static string UrlFor(string nodeIp, string publicKey)
        {
            // IPv6 literals are bracketed for the URL after trimming any existing brackets, so
            // "fe80::1" and "[fe80::1]" both become "[fe80::1]".
            string host = nodeIp.Contains(':') ? $"[{nodeIp.Trim('[', ']')}]" : nodeIp;
            // Escaping keeps characters such as +, / and = intact in the query.
            return $"http://{host}:{Port}/sync?pk={Uri.EscapeDataString(publicKey)}";
        }

        /// <summary>
        /// True/false when the node answered, null when unreachable or the
        /// answer was not ok — the disconnect path must not hang on it.
        /// </summary>
        public static async Task<bool?> KickAsync(
            string nodeIp, string publicKey, CancellationToken ct = default)
        {
            try
            {
                string body = await Http.GetStringAsync(UrlFor(nodeIp, publicKey), ct).ConfigureAwait(false);
                return ParsePresent(body);
            }
            catch (Exception e) when (e is HttpRequestException || (e is OperationCanceledException && !ct.IsCancellationRequested))
            {
                // A non-success status or a timeout (cancellation while ct is not cancelled) maps
                // to null. Cancellation by the caller propagates.
                return null;
            }
        }

        public static bool? ParsePresent(string json)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                // The result is null unless "ok" is literally true. Once it is, a missing or
                // non-true "present" means false.
                if (!doc.RootElement.TryGetProperty("ok", out JsonElement ok)
                    || ok.ValueKind != JsonValueKind.True)
                    return null;
                return doc.RootElement.TryGetProperty("present", out JsonElement p)
                    && p.ValueKind == JsonValueKind.True;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
