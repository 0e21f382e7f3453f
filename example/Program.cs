// Connects and disconnects once, the way a caller joins the library's parts, printing a line a
// step. Usage: dotnet run --project example -- EMAIL PASSWORD (start the stand-ins first).
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MibeZa.Core.Api;
using MibeZa.Core.Net;
using MibeZa.Core.Relay;
using MibeZa.Core.Storage;
using Microsoft.AspNetCore.DataProtection;

// Missing arguments become empty strings rather than exceptions, so the backend's own checks
// decide what happens to them.
string email = args.ElementAtOrDefault(0) ?? "", password = args.ElementAtOrDefault(1) ?? "";
// ToBackend rewrites every request to MIBEZA_BACKEND, or to the local default when that is unset.
// Only the path and query that ApiClient builds survive, whatever base address it uses.
var api = new ApiClient(handler: new ToBackend(
    Environment.GetEnvironmentVariable("MIBEZA_BACKEND") ?? "http://127.0.0.1:51820"));
try
{
    AuthEnvelope auth = await api.LoginAsync(email, password);
    // Only an invalid_credentials answer falls through to registration, so the first run with a
    // new email creates the account. Any other login error goes straight to Fail below.
    if (auth.Error == "invalid_credentials") auth = await api.RegisterAsync(email, password);
    if (!auth.Ok) return Fail(ApiClient.Text(auth.Error));
    Console.WriteLine($"signed in as {email}");

    var store = new SecretStore(new Protector());
    // The token goes through the store and is read back. Every later call uses the copy that was
    // sealed and then unsealed by Protector.
    store.Set(email, auth.Token!);
    string token = store.Get(email)!;
    Console.WriteLine("token kept in the secret store");

    MeEnvelope me = await api.MeAsync(token);
    if (!me.Ok) return Fail(ApiClient.Text(me.Error));
    Console.WriteLine($"account {me.User!.Email}, plan {me.User.Plan}");
    ServersEnvelope list = await api.ServersAsync(token);
    if (!list.Ok) return Fail(ApiClient.Text(list.Error));
    foreach (Server s in list.Servers!) Console.WriteLine($"  {s.Name}{(s.Locked ? " (locked)" : "")}");
    // The first server in listed order that is not locked is used. The locked ones are only
    // printed.
    Server server = list.Servers.First(s => !s.Locked);

    // 32 random bytes in Base64, 44 characters, are the key that is registered, kicked and revoked
    // below. No private key is made or kept.
    string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    WgEnvelope wg = await api.WgRegisterAsync(token, key, server.Id!);
    if (!wg.Ok) return Fail(ApiClient.WgText(wg.Error));
    Console.WriteLine($"WireGuard on {server.Name}: address {wg.Address}, DNS {wg.Dns}, endpoint {wg.Server!.Endpoint}");

    // The using declaration disposes the relay on every return below, including the early Fail
    // returns after it starts.
    using var relay = new HopRelay();
    ushort port = await relay.StartAsync(server.Host!, (ushort)server.Port!, server.Username!, server.Password!);
    Console.WriteLine($"relay for the peer endpoint on 127.0.0.1:{port}");

    // A null result means the node gave no answer. Otherwise the printed True or False says
    // whether the node still held the key.
    bool? present = await NodeKick.KickAsync(wg.Server.EndpointIp!, key);
    Console.WriteLine($"entry node kicked the key: {(present == null ? "no answer" : present)}");
    // Revoke runs before logout because it needs the token, which logout ends. The stored copy is
    // deleted only after that.
    BasicEnvelope revoked = await api.WgRevokeAsync(token, key);
    if (!revoked.Ok) return Fail(ApiClient.WgText(revoked.Error));
    relay.Stop();
    await api.LogoutAsync(token);
    store.Delete(email);
    Console.WriteLine("disconnected and signed out");
    return 0;
}
catch (ApiClient.Failure e)
{
    // Transport and parse failures arrive as this exception rather than in an envelope. Its Code
    // is mapped through the same account texts.
    return Fail(ApiClient.Text(e.Code));
}

static int Fail(string text)
{
    Console.Error.WriteLine(text);
    return 1;
}

/// <summary>Keeps each request's path and query and sends it to the backend address.</summary>
sealed class ToBackend : DelegatingHandler
{
    private readonly string _to;

    /// <summary>
    /// UseProxy = false keeps the system proxy out of backend calls.
    /// </summary>
    public ToBackend(string to) : base(new SocketsHttpHandler { UseProxy = false }) => _to = to;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        request.RequestUri = new Uri(_to + request.RequestUri!.PathAndQuery);
        return base.SendAsync(request, ct);
    }
}

/// <summary>Seals the store's secrets with ASP.NET Core Data Protection.</summary>
sealed class Protector : MibeZa.Core.Storage.IDataProtector
{
    /// <summary>
    /// Data Protection binds ciphertext to the application name and purpose string. Only a
    /// protector created with the same "MibeZa" and "secrets" can unprotect what this one protects.
    /// </summary>
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector _inner =
        DataProtectionProvider.Create("MibeZa").CreateProtector("secrets");

    public byte[] Protect(byte[] plain) => _inner.Protect(plain);
    public byte[] Unprotect(byte[] cipher) => _inner.Unprotect(cipher);
}
