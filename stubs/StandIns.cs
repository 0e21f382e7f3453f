// Stand-in host: runs the backend stand-in (Backend.cs) on 127.0.0.1:51820 and the entry node
// stand-in (EntryNode.cs), for `dotnet run --project stubs` and for the tests in-process.
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MibeZa.Stubs
{
    public sealed class StandIns : System.IAsyncDisposable
    {
        /// <summary>The agent's fixed port, shared here by the backend and DoH stand-ins.</summary>
        public const string Url = "http://127.0.0.1:51820";

        private readonly WebApplication _app;
        public EntryNode Node { get; }

        private StandIns(WebApplication app, EntryNode node)
        {
            _app = app;
            Node = node;
        }

        public static async Task<StandIns> StartAsync()
        {
            var backend = new Backend();
            var node = new EntryNode(backend.Accepts);
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls(Url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();
            backend.Map(app, node.Port);
            try { await app.StartAsync(); }
            catch
            {
                // Take the entry node's certificate back out of the Root store.
                node.Dispose();
                throw;
            }
            return new StandIns(app, node);
        }

        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            Node.Dispose();
        }
    }
}
