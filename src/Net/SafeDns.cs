/*
 * Resolves host names and opens TCP connections for HttpClient without relying only on the system
 * resolver. ResolveAsync walks a fixed chain: an IP literal, then the system resolver while
 * PreferBypass is false, then remembered addresses, then each DoH endpoint in order, then the
 * system resolver as a last resort once PreferBypass is true. Every non-empty lookup result is
 * stored through Remember, in the process-wide Remembered map. ConnectAsync plugs this chain into
 * SocketsHttpHandler, tries IPv4 addresses before IPv6, and gives each address its own connect
 * timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MibeZa.Core.Net
{
    /// <summary>
    /// Resolves and connects without depending on the system resolver once
    /// the tunnel is up: addresses resolved earlier are remembered and used
    /// straight, and otherwise name lookups go over DNS-over-HTTPS.
    /// </summary>
    public static class SafeDns
    {
        /// <summary>
        /// Set once the tunnel is up: the system resolver is then skipped in
        /// favour of remembered addresses and DoH, and only tried as a last
        /// resort.
        /// </summary>
        public static volatile bool PreferBypass;

        /// <summary>
        /// These are tried in array order. Because they are IP literals, reaching them needs no
        /// name lookup. DohAsync sends the same query string to each one, and ParseDohJson reads
        /// their shared JSON answer shape.
        /// </summary>
        public static readonly string[] DohEndpoints =
        {
            "https://1.1.1.1/dns-query",
            "https://8.8.8.8/resolve",
            "https://1.0.0.1/dns-query",
            "https://8.8.4.4/resolve",
        };

        /// <summary>
        /// Keys are case-insensitive, so "Example.com" and "example.com" share one entry. A
        /// successful lookup replaces the whole array, and no entry is ever removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IPAddress[]> Remembered =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A separate client with the proxy disabled; the 3 s connect limit and 5 s overall limit
        /// bound each endpoint, so four dead endpoints cost about 20 s.
        /// </summary>
        private static readonly HttpClient Doh = new(new SocketsHttpHandler
        {
            UseProxy = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
        }) { Timeout = TimeSpan.FromSeconds(5) };

        public static async Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct = default)
        {
            if (IPAddress.TryParse(host, out IPAddress? literal))
                return new[] { literal };

            if (!PreferBypass)
            {
                // Before the tunnel the system resolver is tried first.
                IPAddress[] viaSystem = await SystemAsync(host, TimeSpan.FromSeconds(2.5), ct).ConfigureAwait(false);
                if (viaSystem.Length > 0)
                    return Remember(host, viaSystem);
            }
            // Once bypass is on, this check comes before any network lookup, so a host keeps its
            // earlier addresses even if they have since changed.
            if (Remembered.TryGetValue(host, out IPAddress[]? known) && known.Length > 0)
            {
                return known;
            }

            foreach (string endpoint in DohEndpoints)
            {
                IPAddress[] viaDoh = await DohAsync(endpoint, host, ct).ConfigureAwait(false);
                if (viaDoh.Length > 0)
                    return Remember(host, viaDoh);
            }

            // This is reached only with bypass on and DoH empty; before bypass the system resolver
            // was already tried at the top.
            if (PreferBypass)
            {
                IPAddress[] viaSystem = await SystemAsync(host, TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                if (viaSystem.Length > 0)
                    return Remember(host, viaSystem);
            }
            return Array.Empty<IPAddress>();
        }

        /// <summary>
        /// SocketsHttpHandler connect callback that resolves through
        /// <see cref="ResolveAsync"/> and tries each address in turn.
        /// </summary>
        public static async ValueTask<Stream> ConnectAsync(
            SocketsHttpConnectionContext context, CancellationToken ct)
        {
            DnsEndPoint target = context.DnsEndPoint;
            IPAddress[] addrs = await ResolveAsync(target.Host, ct).ConfigureAwait(false);
            // An empty result becomes an HttpRequestException, so HttpClient reports it like any
            // other connection failure.
            if (addrs.Length == 0)
                throw new HttpRequestException($"could not resolve {target.Host}");
            Exception? last = null;
            foreach (IPAddress ip in OrderForConnect(addrs))
            {
                // A blackholed address burns its connect timeout and falls
                // through to the next.
                Socket socket = new(ip.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true,
                };
                try
                {
                    // The linked source gives each address its own 6 s limit while still honouring
                    // the caller's token.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(6));
                    await socket.ConnectAsync(new IPEndPoint(ip, target.Port), timeout.Token).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception e) when (e is SocketException || (e is OperationCanceledException && !ct.IsCancellationRequested))
                {
                    // The socket is disposed here because only a successful connect hands
                    // ownership to the NetworkStream. Caller cancellation is not caught, so it
                    // propagates instead of moving on to the next address.
                    socket.Dispose();
                    last = e;
                }
            }
            // The error from the last address tried becomes the inner exception.
            throw new HttpRequestException($"could not connect to {target.Host}", last);
        }

        /// <summary>
        /// IPv4 before IPv6.
        /// </summary>
        public static IEnumerable<IPAddress> OrderForConnect(IEnumerable<IPAddress> addresses)
            => addresses.OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1);

        /// <summary>
        /// Parses a DNS-JSON answer (Google/Cloudflare).
        /// </summary>
        public static IPAddress[] ParseDohJson(string json)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;
                // A non-zero Status, or an Answer that is missing or not an array, yields an empty
                // result.
                if (root.TryGetProperty("Status", out JsonElement status) && status.GetInt32() != 0)
                    return Array.Empty<IPAddress>();
                if (!root.TryGetProperty("Answer", out JsonElement answers) || answers.ValueKind != JsonValueKind.Array)
                    return Array.Empty<IPAddress>();

                var result = new List<IPAddress>();
                foreach (JsonElement answer in answers.EnumerateArray())
                {
                    // type 1 = A, type 28 = AAAA
                    int type = answer.TryGetProperty("type", out JsonElement t) ? t.GetInt32() : 0;
                    // Other record types, such as CNAME entries earlier in a chain, are skipped,
                    // as are entries whose data does not parse as an address.
                    if (type != 1 && type != 28)
                        continue;
                    if (answer.TryGetProperty("data", out JsonElement data)
                        && IPAddress.TryParse(data.GetString(), out IPAddress? ip))
                        result.Add(ip);
                }
                return result.ToArray();
            }
            catch (JsonException)
            {
                // Malformed JSON counts as no answer, so ResolveAsync moves on to the next
                // endpoint.
                return Array.Empty<IPAddress>();
            }
        }

        private static IPAddress[] Remember(string host, IPAddress[] addresses)
        {
            // This overwrites any earlier entry for the host.
            Remembered[host] = addresses;
            return addresses;
        }

        private static async Task<IPAddress[]> SystemAsync(string host, TimeSpan timeout, CancellationToken ct)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The limit is 2.5 s before bypass and 3 s after, on top of the caller's token.
                cts.CancelAfter(timeout);
                return await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            }
            catch (Exception e) when (e is SocketException or OperationCanceledException or ArgumentException)
            {
                // Timeouts, caller cancellation, resolver errors and invalid host names all come
                // back as an empty array.
                return Array.Empty<IPAddress>();
            }
        }

        private static async Task<IPAddress[]> DohAsync(string endpoint, string host, CancellationToken ct)
        {
            try
            {
                // Only A records are requested, and the host name is URL-escaped into the query.
                using var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    $"{endpoint}?name={Uri.EscapeDataString(host)}&type=A");
                request.Headers.Accept.ParseAdd("application/dns-json");
                using HttpResponseMessage response = await Doh.SendAsync(request, ct).ConfigureAwait(false);
                // A non-success status counts as no answer, so the next endpoint is tried.
                if (!response.IsSuccessStatusCode)
                    return Array.Empty<IPAddress>();
                string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return ParseDohJson(json);
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // Errors are swallowed only while the caller's token is not cancelled; caller
                // cancellation propagates out of ResolveAsync.
                return Array.Empty<IPAddress>();
            }
        }
    }
}
