using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MibeZa.Core.Api;
using MibeZa.Core.Net;
using MibeZa.Stubs;
using Xunit;

namespace MibeZa.Core.Tests
{
    /// <summary>Starts the stand-ins from stubs/ once for every test in the collection.</summary>
    public sealed class StandInsFixture : IAsyncLifetime
    {
        public StandIns Servers { get; private set; } = null!;

        public async Task InitializeAsync()
        {
            // No run may ask the public resolvers that SafeDns names.
            for (int i = 0; i < SafeDns.DohEndpoints.Length; i++)
                SafeDns.DohEndpoints[i] = StandIns.Url + "/dns-query";
            Servers = await StandIns.StartAsync();
        }

        public async Task DisposeAsync() => await Servers.DisposeAsync();

        /// <summary>An ApiClient whose requests keep their path and query but go to <paramref name="to"/>.</summary>
        public static ApiClient Client(string to = StandIns.Url) => new(handler: new Redirect(to));

        /// <summary>Registers a fresh account and returns its token.</summary>
        public static async Task<string> SignUpAsync(ApiClient api) =>
            (await api.RegisterAsync($"{Guid.NewGuid():N}@example.com", "password1")).Token!;

        /// <summary>The first listed server that the account may use.</summary>
        public static async Task<Server> OpenServerAsync(ApiClient api, string token) =>
            (await api.ServersAsync(token)).Servers!.First(s => !s.Locked);

        private sealed class Redirect : DelegatingHandler
        {
            private readonly string _to;

            public Redirect(string to) : base(new SocketsHttpHandler { UseProxy = false }) => _to = to;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                request.RequestUri = new Uri(_to + request.RequestUri!.PathAndQuery);
                return base.SendAsync(request, ct);
            }
        }
    }

    [CollectionDefinition("stand-ins")]
    public sealed class StandInsCollection : ICollectionFixture<StandInsFixture> { }
}
