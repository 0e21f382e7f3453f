using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MibeZa.Core.Wg.Endpoints;

namespace MibeZa.Core.Relay
{
    /// <summary>
    /// Loopback TCP forwarder: the WireGuard <c>[Peer]</c> endpoint points
    /// here, and each connection's request head is rewritten with the entry
    /// node's proxy credentials and forwarded to the entry node over TLS.
    /// </summary>
    public sealed class HopRelay : IDisposable
    {
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        private readonly Action<string>? _log;
        private readonly IResolver _resolver;
        private string _entryHost = "";
        private ushort _entryPort = 443;
        private IReadOnlyList<string> _entryAddrs = Array.Empty<string>();
        private string _authorization = "";

        /// <summary>Loopback port to use as the <c>[Peer]</c> endpoint.</summary>
        public ushort Port { get; private set; }

        public HopRelay(IResolver? resolver = null, Action<string>? log = null)
        {
            _resolver = resolver ?? new SystemResolver();
            _log = log;
        }

        /// <summary>
        /// Starts a backing listener and returns the loopback port the
        /// WireGuard peer endpoint must use.
        /// </summary>
        public async Task<ushort> StartAsync(
            string entryHost, ushort entryPort, string username, string password)
        {
            // Stop runs first so a restart cancels the previous accept loop and closes its
            // listener before the fields change.
            Stop();
            _entryHost = entryHost;
            _entryPort = entryPort;
            _authorization = ProxyHead.BasicAuthorization(username, password);

            // Pin the entry node's IPv4 addresses resolved *now*, so later
            // upstream connections do not depend on name resolution.
            _entryAddrs = (await _resolver.ResolveAsync(entryHost).ConfigureAwait(false))
                .Where(a => !a.Contains(':'))
                .OrderBy(a => a, StringComparer.Ordinal)
                .ToList();

            // Port 0 lets the OS pick a free loopback port, which is read back into Port.
            TcpListener listener = new(IPAddress.Loopback, 0);
            listener.Start();
            _listener = listener;
            Port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;

            _cts = new CancellationTokenSource();
            // The accept loop runs unawaited; Stop ends it through the token.
            _ = AcceptLoopAsync(listener, _cts.Token);
            return Port;
        }

        public void Stop()
        {
            _cts?.Cancel();
            _cts = null;
            try { _listener?.Stop(); } catch { }
            _listener = null;
            Port = 0;
        }

        public void Dispose() => Stop();

        private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
                catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    // After Stop the token is cancelled, so a failed accept ends the loop instead
                    // of rebinding.
                    if (ct.IsCancellationRequested) return;
                    // Something disturbed the listener — close it and rebind the
                    // same loopback port so the already-installed WireGuard
                    // endpoint keeps working.
                    try { listener.Stop(); } catch { }
                    TcpListener? rebound = await TryRebindAsync(ct).ConfigureAwait(false);
                    if (rebound == null) return;
                    listener = rebound;
                    continue;
                }
                client.NoDelay = true;
                _ = HandleClientAsync(client, ct);
            }
        }

        private async Task<TcpListener?> TryRebindAsync(CancellationToken ct)
        {
            // Up to five attempts 500 ms apart, about 2.5 s in all. This relies on Port still
            // holding the old value, which only Stop resets to 0.
            for (int attempt = 0; attempt < 5 && !ct.IsCancellationRequested; attempt++)
            {
                await Task.Delay(500, ct).ConfigureAwait(false);
                try
                {
                    TcpListener rebound = new(IPAddress.Loopback, Port);
                    rebound.Start();
                    // _listener follows the live listener so that Stop closes the rebound one.
                    _listener = rebound;
                    _log?.Invoke("relay listener rebound");
                    return rebound;
                }
                catch (SocketException) { /* port still bound by the dying one */ }
            }
            return null;
        }

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            try
            {
                NetworkStream local = client.GetStream();
                byte[] buffer = new byte[64 * 1024];
                using MemoryStream head = new();

                // Buffer until the request head is complete, then hand it
                // (plus anything read past it) to the upstream connection.
                while (true)
                {
                    int read = await local.ReadAsync(buffer, ct).ConfigureAwait(false);
                    if (read <= 0) { client.Dispose(); return; }
                    head.Write(buffer, 0, read);
                    // GetBuffer may be longer than the written data, so the search covers only
                    // head.Length bytes.
                    int end = ProxyHead.FindHeadEnd(head.GetBuffer().AsSpan(0, (int)head.Length));
                    if (end >= 0)
                    {
                        byte[] all = head.GetBuffer();
                        // end is one past the terminator and subtracting its length drops it. For a 20-byte read
                        // "GET / HTTP/1.1\r\n\r\nAB", end is 18, the head is 14 bytes and the
                        // remainder is "AB".
                        string reqHead = Encoding.ASCII.GetString(all, 0, end - ProxyHead.HeadTerminator.Length);
                        byte[] remainder = new byte[(int)head.Length - end];
                        Array.Copy(all, end, remainder, 0, remainder.Length);
                        await DialUpstreamAsync(client, reqHead, remainder, ct).ConfigureAwait(false);
                        return;
                    }
                    // A head that has not ended within 128 KiB closes the connection.
                    if (head.Length > 128 * 1024) { client.Dispose(); return; }
                }
            }
            catch
            {
                client.Dispose();
            }
        }

        private async Task DialUpstreamAsync(
            TcpClient client, string head, byte[] remainder, CancellationToken ct)
        {
            // Bytes read past the head follow the rewritten head, so they reach upstream in order.
            byte[] request = Encoding.ASCII.GetBytes(ProxyHead.Rewrite(head, _authorization))
                .Concat(remainder).ToArray();

            // Try the entry IPs pinned at start first, then the entry host
            // name itself as the last candidate.
            foreach (string target in _entryAddrs.Append(_entryHost))
            {
                if (ct.IsCancellationRequested) break;
                TcpClient? upstreamTcp = null;
                SslStream? tls = null;
                try
                {
                    upstreamTcp = new TcpClient { NoDelay = true };
                    // The 8 s limit covers connect, TLS handshake and the first write together,
                    // and applies per candidate. Caller cancellation also stops it.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(8));
                    await upstreamTcp.ConnectAsync(target, _entryPort, timeout.Token).ConfigureAwait(false);
                    tls = new SslStream(upstreamTcp.GetStream(), leaveInnerStreamOpen: false);
                    // TargetHost is the host name even when target is an IP, so SNI and the
                    // certificate name check use the name.
                    await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    {
                        TargetHost = _entryHost,
                        EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                            | System.Security.Authentication.SslProtocols.Tls13,
                    }, timeout.Token).ConfigureAwait(false);
                    await tls.WriteAsync(request, timeout.Token).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _log?.Invoke($"relay upstream via {target} failed: {e.Message}");
                    tls?.Dispose();
                    upstreamTcp?.Dispose();
                    // A failed candidate is disposed and the next one is tried. If every candidate
                    // fails, the client is closed after the loop.
                    continue;
                }

                NetworkStream local = client.GetStream();
                Task toUpstream = PipeAsync(local, tls, ct);
                Task toClient = PipeAsync(tls, local, ct);
                // Whichever direction finishes first ends the session. Disposing all three then
                // stops the other pipe.
                try { await Task.WhenAny(toUpstream, toClient).ConfigureAwait(false); } catch { }
                tls.Dispose();
                upstreamTcp.Dispose();
                client.Dispose();
                return;
            }
            client.Dispose();
        }

        private static async Task PipeAsync(Stream from, Stream to, CancellationToken ct)
        {
            byte[] buffer = new byte[256 * 1024];
            while (!ct.IsCancellationRequested)
            {
                int n = await from.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (n <= 0) return;
                await to.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Pure helpers for the relay so they stay unit-testable.</summary>
    public static class ProxyHead
    {
        public static readonly byte[] HeadTerminator = Encoding.ASCII.GetBytes("\r\n\r\n");

        /// <summary>Index one past the first <c>\r\n\r\n</c>, or -1.</summary>
        public static int FindHeadEnd(ReadOnlySpan<byte> buffer)
        {
            int i = buffer.IndexOf<byte>(HeadTerminator);
            return i >= 0 ? i + HeadTerminator.Length : -1;
        }

        /// <summary>
        /// Normalises the request head to carry exactly one proxy auth
        /// header, dropping whatever the client stack added.
        /// </summary>
        public static string Rewrite(string head, string authorization)
        {
            // Existing Proxy-Authorization lines are matched case-insensitively and removed, so at
            // most the inserted one remains.
            List<string> lines = head.Split("\r\n")
                .Where(l => !l.StartsWith("proxy-authorization:", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The header goes directly after the request line. A head made only of the request
            // line is sent without credentials.
            if (lines.Count > 1)
                lines.Insert(1, "Proxy-Authorization: " + authorization);
            // Re-appends the terminator the caller stripped.
            return string.Join("\r\n", lines) + "\r\n\r\n";
        }

        /// <summary>
        /// Base64 of the UTF-8 "user:pass", so "a" and "b" give "Basic YTpi".
        /// </summary>
        public static string BasicAuthorization(string username, string password)
            => "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
    }
}
