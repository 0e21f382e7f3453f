// Stand-in for an entry node's TLS proxy, on a loopback port: a self-signed certificate for
// "localhost", trusted in the current user's Root store while it runs; requests without the Basic
// Proxy-Authorization of a listed server get 407, and a CONNECT is dialled and piped both ways.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace MibeZa.Stubs
{
    public sealed class EntryNode : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly X509Certificate2 _certificate;
        private readonly Func<string, bool> _accepts;

        public int Port { get; }

        /// <param name="accepts">Whether a decoded "username:password" may use the proxy.</param>
        public EntryNode(Func<string, bool> accepts)
        {
            _accepts = accepts;
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // A subject of its own keeps chain building off any certificate that an earlier run,
            // stopped before Dispose, left in the Root store.
            var request = new CertificateRequest($"CN=localhost, O=stand-in {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            _certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
            using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                root.Add(X509CertificateLoader.LoadCertificate(_certificate.RawData));
            }
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptLoopAsync();
        }

        public void Dispose()
        {
            _listener.Stop();
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Remove(_certificate);
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    using var tls = new SslStream(client.GetStream());
                    await tls.AuthenticateAsServerAsync(_certificate);
                    (string head, byte[] rest)? read = await ReadHeadAsync(tls);
                    if (read is not var (head, rest)) return;
                    string[] lines = head.Split("\r\n");
                    string? credentials = lines.Skip(1)
                        .Where(l => l.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
                        .Select(l => l["Proxy-Authorization:".Length..].Trim())
                        .Where(v => v.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                        .Select(v => Encoding.UTF8.GetString(Convert.FromBase64String(v[6..].Trim())))
                        .FirstOrDefault();
                    if (credentials == null || !_accepts(credentials))
                    {
                        await ReplyAsync(tls, "407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"entry\"");
                        return;
                    }
                    string[] requestLine = lines[0].Split(' ');
                    if (requestLine[0] != "CONNECT" || requestLine.Length < 2)
                    {
                        await ReplyAsync(tls, "405 Method Not Allowed");
                        return;
                    }
                    string target = requestLine[1];
                    int colon = target.LastIndexOf(':');
                    using var upstream = new TcpClient();
                    try { await upstream.ConnectAsync(target[..colon].Trim('[', ']'), int.Parse(target[(colon + 1)..])); }
                    catch (SocketException)
                    {
                        await ReplyAsync(tls, "502 Bad Gateway");
                        return;
                    }
                    await ReplyAsync(tls, "200 Connection established");
                    NetworkStream up = upstream.GetStream();
                    await up.WriteAsync(rest);
                    await Task.WhenAny(tls.CopyToAsync(up), up.CopyToAsync(tls));
                }
                catch
                {
                    // A broken or malformed connection is simply closed.
                }
            }
        }

        /// <summary>The head up to the blank line, and any bytes read past it; null if it never ends.</summary>
        private static async Task<(string, byte[])?> ReadHeadAsync(Stream stream)
        {
            byte[] buffer = new byte[8192];
            using var received = new MemoryStream();
            while (received.Length < 64 * 1024)
            {
                int n = await stream.ReadAsync(buffer);
                if (n == 0) return null;
                received.Write(buffer, 0, n);
                ReadOnlySpan<byte> all = received.GetBuffer().AsSpan(0, (int)received.Length);
                int end = all.IndexOf("\r\n\r\n"u8);
                if (end >= 0) return (Encoding.ASCII.GetString(all[..end]), all[(end + 4)..].ToArray());
            }
            return null;
        }

        private static Task ReplyAsync(Stream stream, string status) =>
            stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\n\r\n")).AsTask();
    }
}
