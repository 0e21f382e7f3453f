/*
 * Drives ApiClient against the running backend over real HTTP, covering account, server list,
 * tunnel key, public IP and failure-mapping calls. Each test starts from a fresh client and a
 * random email, so accounts never clash in the backend's shared table. Most helper calls sign up
 * or pick an open server through StandInsFixture first. Two kinds of failure are checked apart:
 * refusals come back as an Error code in the envelope, while unreadable or unreachable replies
 * throw ApiClient.Failure with a code. A cancelled call throws an OperationCanceledException
 * rather than either.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MibeZa.Core.Api;
using MibeZa.Stubs;
using Xunit;

namespace MibeZa.Core.Tests
{
    [Collection("stand-ins")]
    public class ApiJobTests
    {
        private readonly ApiClient _api = StandInsFixture.Client();
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own unused address.
        /// </summary>
        private readonly string _email = $"{Guid.NewGuid():N}@example.com";

        [Fact]
        public async Task RegisterThenSignIn()
        {
            AuthEnvelope registered = await _api.RegisterAsync(_email, "password1");
            Assert.True(registered.Ok);
            Assert.Equal(_email, registered.User!.Email);

            AuthEnvelope signedIn = await _api.LoginAsync(_email, "password1");
            Assert.True(signedIn.Ok);
            Assert.NotNull(signedIn.Token);
            // A wrong password is a refusal in the envelope, not an exception.
            Assert.Equal("invalid_credentials", (await _api.LoginAsync(_email, "wrong-password")).Error);
        }

        [Fact]
        public async Task SessionEndsWithLogout()
        {
            string token = (await _api.RegisterAsync(_email, "password1")).Token!;
            MeEnvelope me = await _api.MeAsync(token);
            Assert.Equal(_email, me.User!.Email);
            Assert.False(me.User.IsPremium);

            await _api.LogoutAsync(token);
            // Logout forgets the token, so reusing it is refused as unauthorized.
            Assert.Equal("unauthorized", (await _api.MeAsync(token)).Error);
        }

        [Fact]
        public async Task ChangePasswordThenSignInWithNewOne()
        {
            string token = (await _api.RegisterAsync(_email, "password1")).Token!;
            Assert.True((await _api.ChangePasswordAsync(token, "password1", "password2")).Ok);
            Assert.True((await _api.LoginAsync(_email, "password2")).Ok);
        }

        [Fact]
        public async Task DeleteAccountThenSignInFails()
        {
            string token = (await _api.RegisterAsync(_email, "password1")).Token!;
            // The call gives null on success, so a non-null value here would be an error.
            Assert.Null(await _api.DeleteAccountAsync(token));
            Assert.False((await _api.LoginAsync(_email, "password1")).Ok);
        }

        [Fact]
        public async Task ServersLockPremiumForFreeUser()
        {
            ServersEnvelope servers = await _api.ServersAsync(await StandInsFixture.SignUpAsync(_api));
            // A free account sees exactly the premium servers as locked.
            Assert.All(servers.Servers!, s => Assert.Equal(s.Premium, s.Locked));
            Assert.Contains(servers.Servers!, s => s.Locked);
            Assert.Contains(servers.Servers!, s => !s.Locked && s.Port > 0 && s.Username != null);
        }

        [Fact]
        public async Task WgRegisterGivesAddressAndPremiumNeedsPlan()
        {
            string token = await StandInsFixture.SignUpAsync(_api);
            var servers = (await _api.ServersAsync(token)).Servers!;
            // A Guid's 16 bytes encode to 24 Base64 characters. The backend only needs the key to
            // be unique.
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

            WgEnvelope wg = await _api.WgRegisterAsync(token, key, servers.First(s => !s.Locked).Id!);
            Assert.True(wg.Ok);
            Assert.NotNull(wg.Address);
            Assert.Equal("127.0.0.1", wg.Server!.EndpointIp);

            // Registering the same key on a premium server is refused for the plan, not the key,
            // because the server check comes before the key check.
            WgEnvelope premium = await _api.WgRegisterAsync(token, key, servers.First(s => s.Locked).Id!);
            Assert.Equal("plan_required", premium.Error);
            Assert.Equal(ApiClient.WgErrorText["plan_required"], ApiClient.WgText(premium.Error));
        }

        [Fact]
        public async Task RevokeFreesKeyForAnotherAccount()
        {
            string first = await StandInsFixture.SignUpAsync(_api), second = await StandInsFixture.SignUpAsync(_api);
            string server = (await StandInsFixture.OpenServerAsync(_api, first)).Id!;
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            Assert.True((await _api.WgRegisterAsync(first, key, server)).Ok);
            // While the first account holds the key, another account cannot register it.
            Assert.Equal("key_in_use", (await _api.WgRegisterAsync(second, key, server)).Error);

            Assert.True((await _api.WgRevokeAsync(first, key)).Ok);
            Assert.True((await _api.WgRegisterAsync(second, key, server)).Ok);
        }

        [Fact]
        public async Task PublicIpIsCallersAddress() =>
            Assert.Equal("127.0.0.1", (await _api.FetchPublicIpAsync())?.ip);

        [Fact]
        public async Task BodyThatIsNotJsonIsBadResponse()
        {
            // The base address under /none reaches no route that answers with JSON, so the
            // unreadable body becomes bad_response.
            var failure = await Assert.ThrowsAsync<ApiClient.Failure>(
                () => StandInsFixture.Client(StandIns.Url + "/none").MeAsync("token"));
            Assert.Equal("bad_response", failure.Code);
        }

        [Fact]
        public async Task NothingListeningIsNetworkError()
        {
            // Binding port 0 and stopping at once finds a loopback port with nothing listening.
            // The refused connection then maps to network_error.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var failure = await Assert.ThrowsAsync<ApiClient.Failure>(
                () => StandInsFixture.Client($"http://127.0.0.1:{port}").MeAsync("token"));
            Assert.Equal("network_error", failure.Code);
        }

        [Fact]
        public async Task CallersCancellationIsNotAFailure() =>
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => _api.MeAsync("token", new CancellationToken(true)));
    }
}
