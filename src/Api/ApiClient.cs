/*
 * Wraps the backend's JSON API behind typed async calls that return decoded envelope objects. Each
 * API call except the public IP lookup goes through PerformAsync, which sends a JSON body of
 * strings and an optional bearer token, then decodes the reply. It turns every failure into a
 * Failure exception whose Code keys the ErrorText or WgErrorText tables, and Text and WgText turn
 * such codes into user-facing messages. All calls share one HttpClient, created in the constructor
 * with a 15-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MibeZa.Core.Net;

namespace MibeZa.Core.Api {
    public sealed class ApiClient {
        public const string Base = "https://mibeza.example/api";

        public static readonly IReadOnlyDictionary<string, string> ErrorText =
            new Dictionary<string, string> {
                ["invalid_email"] = "Enter a valid email address.",
                ["weak_password"] = "Password must be at least 8 characters.",
                ["email_taken"] = "That email is already registered. Try signing in.",
                ["invalid_credentials"] = "Email or password is incorrect.",
                ["rate_limited"] = "Too many attempts. Please wait a few minutes.",
                ["already_claimed"] = "This subscription is already linked to another MibeZa account.",
                ["unauthorized"] = "Your session expired. Please sign in again.",
                ["network_error"] = "No connection. Check your internet and try again.",
                ["bad_response"] = "Something went wrong. Please try again.",
            };

        public static readonly IReadOnlyDictionary<string, string> WgErrorText = new Dictionary<string, string> {
            ["plan_required"] = "That location is premium. Upgrade at mibeza.example to unlock it.",
            ["too_many_devices"] = "This account already has three devices on that location.",
            ["key_in_use"] = "This device is already registered to another account.",
            ["server_full"] = "That location is at capacity. Try another one.",
            ["unknown_server"] = "That location is no longer available.",
        };

        /// <summary>
        /// Null and unknown codes both fall back to the same generic sentence that "bad_response"
        /// maps to.
        /// </summary>
        public static string Text(string? code) =>
            code != null && ErrorText.TryGetValue(code, out var text) ? text : "Something went wrong. Please try again.";

        /// <summary>
        /// Looks in the Wg table first and then defers to Text, so general codes such as
        /// "unauthorized" still resolve to their message here.
        /// </summary>
        public static string WgText(string? code) =>
            code != null && WgErrorText.TryGetValue(code, out var text) ? text : Text(code);

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON keys such as "ok" or "token" bind to the
        /// PascalCase model properties.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() {
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// The exception message is the bare code, so callers should show Text(Code) or
        /// WgText(Code) rather than Message.
        /// </summary>
        public sealed class Failure : Exception {
            public string Code { get; }
            public Failure(string code) : base(code) { Code = code; }
        }

        private readonly HttpClient _http;
        private readonly Action<string>? _log;

        /// <summary>
        /// A supplied handler replaces the default one entirely, so none of the proxy,
        /// decompression or connect settings below apply to it.
        /// </summary>
        public ApiClient(Action<string>? log = null, HttpMessageHandler? handler = null) {
            var inner = handler ?? new SocketsHttpHandler {
                // Direct connection, no proxy, automatic decompression.
                UseProxy = false,
                Proxy = null,
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                ConnectCallback = SafeDns.ConnectAsync,
            };
            // When this timeout fires, HttpClient raises a cancellation while the caller's token
            // is not cancelled, so PerformAsync reports it as "network_error".
            _http = new HttpClient(inner) {
                Timeout = TimeSpan.FromSeconds(15),
            };
            _log = log;
        }

        /// <summary>
        /// The HTTP status is never checked: any reply whose body decodes as T is returned, so
        /// callers must inspect the envelope's Ok and Error fields themselves.
        /// </summary>
        private async Task<T> PerformAsync<T>(string path, HttpMethod method,
            Dictionary<string, string>? body = null, string? token = null, CancellationToken ct = default) {
            // Path is appended after a slash, so callers pass it without a leading one, e.g.
            // "auth/me".
            using var req = new HttpRequestMessage(method, Base + "/" + path);
            if (body != null) {
                req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            }
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            try {
                _log?.Invoke($"api {method.Method} {path}");
                using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                try {
                    // A body of literal JSON null decodes to null and is treated the same as
                    // malformed JSON.
                    var decoded = JsonSerializer.Deserialize<T>(bytes, JsonOptions);
                    if (decoded is null) throw new JsonException("null");
                    _log?.Invoke($"api {path} HTTP {(int)resp.StatusCode} ok-decode");
                    return decoded;
                }
                catch (JsonException) {
                    // Only the first 180 bytes of the body go to the log, which keeps large HTML
                    // error pages out of it.
                    var snippet = Encoding.UTF8.GetString(bytes, 0, Math.Min(180, bytes.Length));
                    _log?.Invoke($"api {path} HTTP {(int)resp.StatusCode} decode-fail {snippet}");
                    throw new Failure("bad_response");
                }
            }
            catch (Failure) {
                throw;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
            }
            catch (Exception e) {
                _log?.Invoke($"api {path} network {e.Message}");
                throw new Failure("network_error");
            }
        }

        /// <summary>
        /// Falls back to a fixed label when the machine name is empty.
        /// </summary>
        private static string DeviceName => Environment.MachineName is { Length: > 0 } n ? n : "Windows PC";

        /// <summary>
        /// No token is sent; the reply carries the new token in AuthEnvelope.Token.
        /// </summary>
        public Task<AuthEnvelope> LoginAsync(string email, string password, CancellationToken ct = default) =>
            PerformAsync<AuthEnvelope>("auth/login", HttpMethod.Post,
                new() { ["email"] = email, ["password"] = password, ["client"] = "windows", ["deviceName"] = DeviceName },
                null, ct);

        public Task<AuthEnvelope> RegisterAsync(string email, string password, CancellationToken ct = default) =>
            PerformAsync<AuthEnvelope>("auth/register", HttpMethod.Post,
                new() { ["email"] = email, ["password"] = password, ["client"] = "windows", ["deviceName"] = DeviceName },
                null, ct);

        public Task<MeEnvelope> MeAsync(string token, CancellationToken ct = default) =>
            PerformAsync<MeEnvelope>("auth/me", HttpMethod.Get, null, token, ct);

        /// <summary>
        /// Errors are swallowed so sign-out can proceed locally whatever the server says, and no
        /// cancellation token is taken.
        /// </summary>
        public async Task LogoutAsync(string token) {
            try { _ = await PerformAsync<MeEnvelope>("auth/logout", HttpMethod.Post, null, token).ConfigureAwait(false); }
            catch (Failure) { /* token may already be invalid — fine */ }
        }

        /// <summary>null on success; otherwise the server's error message.</summary>
        public async Task<string?> DeleteAccountAsync(string token) {
            try {
                var resp = await PerformAsync<BasicEnvelope>("auth/delete", HttpMethod.Post, null, token).ConfigureAwait(false);
                // The fallback runs server Message first, then the mapped Error code, then the
                // generic text when Error is null or unknown.
                return resp.Ok ? null : resp.Message ?? Text(resp.Error);
            }
            catch (Failure e) { return Text(e.Code); }
        }

        public Task<ServersEnvelope> ServersAsync(string token, CancellationToken ct = default) =>
            PerformAsync<ServersEnvelope>("servers", HttpMethod.Get, null, token, ct);

        public Task<BasicEnvelope> ChangePasswordAsync(string token, string current, string @new,
            CancellationToken ct = default) =>
            PerformAsync<BasicEnvelope>("auth/change-password", HttpMethod.Post,
                new() { ["currentPassword"] = current, ["newPassword"] = @new }, token, ct);

        /// <summary>
        /// The body holds only strings, so the flag goes as the text "true", and it is left out
        /// entirely when false.
        /// </summary>
        public Task<WgEnvelope> WgRegisterAsync(string token, string publicKey, string serverId,
            bool doubleHop = false, CancellationToken ct = default) {
            var body = new Dictionary<string, string> { ["publicKey"] = publicKey, ["serverId"] = serverId };
            if (doubleHop) body["doubleHop"] = "true";
            return PerformAsync<WgEnvelope>("wg/register", HttpMethod.Post, body, token, ct);
        }

        public Task<BasicEnvelope> WgRevokeAsync(string token, string publicKey, CancellationToken ct = default) =>
            PerformAsync<BasicEnvelope>("wg/revoke", HttpMethod.Post,
                new() { ["publicKey"] = publicKey }, token, ct);

        /// <summary>
        /// Bypasses PerformAsync: no bearer token, no logging, and every failure, cancellation
        /// included, yields null instead of a Failure.
        /// </summary>
        public async Task<(string ip, string? country)?> FetchPublicIpAsync(CancellationToken ct = default) {
            try {
                using var resp = await _http.GetAsync("https://mibeza.example/api/ip", ct).ConfigureAwait(false);
                var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(bytes);
                // A missing "ip" key or a JSON null value makes the whole result null.
                if (!doc.RootElement.TryGetProperty("ip", out var ipEl) || ipEl.GetString() is not { } ip)
                    return null;
                // A non-string "country" value makes GetString throw, which the catch below also
                // turns into null.
                var country = doc.RootElement.TryGetProperty("country", out var c) ? c.GetString() : null;
                return (ip, country);
            }
            catch {
                return null;
            }
        }
    }
}
