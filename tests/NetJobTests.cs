using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MibeZa.Core.Api;
using MibeZa.Core.Net;
using Xunit;

namespace MibeZa.Core.Tests
{
    [Collection("stand-ins")]
    public class NetJobTests
    {
        [Fact]
        public async Task SafeDnsResolvesOverDohAndConnects()
        {
            // PreferBypass is static, so the finally block puts it back and other tests are not
            // affected.
            SafeDns.PreferBypass = true;
            try
            {
                Assert.Equal(new[] { IPAddress.Loopback }, await SafeDns.ResolveAsync("mibeza.example"));
                using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false, ConnectCallback = SafeDns.ConnectAsync });
                Assert.Contains("127.0.0.1", await http.GetStringAsync("http://mibeza.example:51820/api/ip"));
                // The unknown name gets no address, so the connect callback fails the request.
                await Assert.ThrowsAsync<HttpRequestException>(() => http.GetStringAsync("http://unknown.example:51820/api/ip"));
            }
            finally
            {
                SafeDns.PreferBypass = false;
            }
        }

        [Fact]
        public async Task KickExpiresRegisteredKeyOnce()
        {
            ApiClient api = StandInsFixture.Client();
            string token = await StandInsFixture.SignUpAsync(api);
            string server = (await StandInsFixture.OpenServerAsync(api, token)).Id!;
            // Appending "+/=" puts characters in the key that must be escaped in a query string.
            // The node only finds the key if they arrive intact.
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "+/=";
            string node = (await api.WgRegisterAsync(token, key, server)).Server!.EndpointIp!;

            Assert.True(await NodeKick.KickAsync(node, key));
            Assert.False(await NodeKick.KickAsync(node, key));
            Assert.Null(await NodeKick.KickAsync("127.0.0.2", key));
        }
    }
}
