/*
 * Runs HopRelay end to end against the shared server fixture. Each test signs up a fresh account,
 * takes the first unlocked listed server and starts the relay toward it with that server's
 * credentials. It then sends an HTTP CONNECT to the relay's local port. The tunnel target is a
 * one-shot loopback echo listener, so bytes written after the 200 reply must come back unchanged.
 * Giving the relay a wrong password must instead produce a 407 status line.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MibeZa.Core.Api;
using MibeZa.Core.Relay;
using Xunit;

namespace MibeZa.Core.Tests
{
    [Collection("stand-ins")]
    public class RelayJobTests
    {
        private static async Task<Server> ListedServerAsync()
        {
            ApiClient api = StandInsFixture.Client();
            return await StandInsFixture.OpenServerAsync(api, await StandInsFixture.SignUpAsync(api));
        }

        /// <summary>Sends a CONNECT to a loopback echo listener through the relay; gives the status line.</summary>
        private static async Task<(string status, NetworkStream stream)> ConnectThroughAsync(ushort relayPort)
        {
            // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint once
            // the listener has started.
            var echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            _ = Task.Run(async () =>
            {
                using TcpClient peer = await echo.AcceptTcpClientAsync();
                // Listening stops after the first accepted peer. The echo loop then copies the
                // peer's stream back into itself until the peer closes.
                echo.Stop();
                await peer.GetStream().CopyToAsync(peer.GetStream());
            });
            int echoPort = ((IPEndPoint)echo.LocalEndpoint).Port;
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, relayPort);
            NetworkStream stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"CONNECT 127.0.0.1:{echoPort} HTTP/1.1\r\nHost: 127.0.0.1:{echoPort}\r\n\r\n"));
            var head = new StringBuilder();
            // Reading one byte at a time stops exactly after the blank line, so no echoed payload
            // is consumed as part of the head. A closed stream (-1) ends the loop early.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) break;
                head.Append((char)b);
            }
            return (head.ToString().Split("\r\n")[0], stream);
        }

        [Fact]
        public async Task ConnectThroughRelayEchoesUntilStopped()
        {
            Server server = await ListedServerAsync();
            using var relay = new HopRelay();
            // StartAsync yields the loopback port where the relay accepts clients. All CONNECTs in
            // this test go there.
            ushort port = await relay.StartAsync(server.Host!, (ushort)server.Port!, server.Username!, server.Password!);

            var (status, stream) = await ConnectThroughAsync(port);
            Assert.Equal("HTTP/1.1 200 Connection established", status);
            await stream.WriteAsync(Encoding.ASCII.GetBytes("ping"));
            byte[] back = new byte[4];
            await stream.ReadExactlyAsync(back);
            Assert.Equal("ping", Encoding.ASCII.GetString(back));

            // Once Stop has run, the relay's port must refuse new connections.
            relay.Stop();
            await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
        }

        [Fact]
        public async Task WrongCredentialsGet407()
        {
            Server server = await ListedServerAsync();
            using var relay = new HopRelay();
            ushort port = await relay.StartAsync(server.Host!, (ushort)server.Port!, server.Username!, "wrong");
            Assert.StartsWith("HTTP/1.1 407", (await ConnectThroughAsync(port)).status);
        }
    }
}
