// Stand-in for the servers the library calls over HTTP, all in memory: the account backend
// (/api/…), the entry node's agent (/sync) and a DNS-over-HTTPS resolver (/dns-query). There is
// no billing here, so every account is on the free plan.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace MibeZa.Stubs
{
    public sealed class Backend
    {
        private sealed record Location(string Id, string Name, string Country, string CountryCode, string City,
            bool Premium, string Username, string Password, string PublicKey);

        private sealed class Account
        {
            public string Id = "", Email = "", Password = "", CreatedAt = "";
        }

        private sealed record Device(Account Owner, Location Server, string Address);

        /// <summary>DNS-JSON keeps its own property names ("Status", "Answer"), not camelCase.</summary>
        private static readonly JsonSerializerOptions DnsJson = new();

        /// <summary>The names the DoH stand-in knows: the backend's name is this machine here.</summary>
        private static readonly Dictionary<string, string> Zone = new(StringComparer.OrdinalIgnoreCase)
        {
            ["mibeza.example"] = "127.0.0.1",
        };

        private readonly object _lock = new();
        private readonly List<Location> _locations;
        private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> _tokens = new();
        private readonly Dictionary<string, Device> _devices = new();
        /// <summary>Keys the entry node holds until its agent expires them.</summary>
        private readonly HashSet<string> _onNode = new();
        private int _lastId, _lastAddress = 1;

        public Backend()
        {
            _locations = new List<Location>
            {
                NewLocation("nl-ams", "Amsterdam", "Netherlands", "NL", premium: false),
                NewLocation("de-fra", "Frankfurt", "Germany", "DE", premium: false),
                NewLocation("us-nyc", "New York", "United States", "US", premium: true),
            };
        }

        private static Location NewLocation(string id, string city, string country, string code, bool premium) =>
            new(id, $"{city}, {country}", country, code, city, premium, id,
                Convert.ToHexString(RandomNumberGenerator.GetBytes(12)),
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));

        /// <summary>Whether "username:password" belongs to a listed server, for the entry node.</summary>
        public bool Accepts(string credentials) =>
            _locations.Any(l => credentials == l.Username + ":" + l.Password);

        public void Map(WebApplication app, int nodePort)
        {
            app.MapPost("/api/auth/register", (Dictionary<string, string> body) =>
            {
                string email = body.GetValueOrDefault("email", ""), password = body.GetValueOrDefault("password", "");
                lock (_lock)
                {
                    if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Error(400, "invalid_email");
                    if (password.Length < 8) return Error(400, "weak_password");
                    if (_accounts.ContainsKey(email)) return Error(409, "email_taken");
                    var account = new Account
                    {
                        Id = (++_lastId).ToString(), Email = email, Password = password,
                        CreatedAt = DateTime.UtcNow.ToString("o"),
                    };
                    _accounts[email] = account;
                    return SignIn(account);
                }
            });
            app.MapPost("/api/auth/login", (Dictionary<string, string> body) =>
            {
                lock (_lock)
                {
                    return _accounts.TryGetValue(body.GetValueOrDefault("email", ""), out Account? account)
                        && account.Password == body.GetValueOrDefault("password")
                        ? SignIn(account) : Error(401, "invalid_credentials");
                }
            });
            Signed(app, "GET", "auth/me", (_, account, _) => Results.Json(new { ok = true, user = UserJson(account) }));
            Signed(app, "POST", "auth/logout", (token, _, _) =>
            {
                _tokens.Remove(token);
                return Ok();
            });
            Signed(app, "POST", "auth/delete", (_, account, _) =>
            {
                _accounts.Remove(account.Email);
                foreach (var t in _tokens.Where(t => t.Value == account).ToList()) _tokens.Remove(t.Key);
                foreach (var d in _devices.Where(d => d.Value.Owner == account).ToList()) _devices.Remove(d.Key);
                return Ok();
            });
            Signed(app, "POST", "auth/change-password", (_, account, body) =>
            {
                if (body.GetValueOrDefault("currentPassword") != account.Password) return Error(403, "invalid_credentials");
                string password = body.GetValueOrDefault("newPassword", "");
                if (password.Length < 8) return Error(400, "weak_password");
                account.Password = password;
                return Ok();
            });
            Signed(app, "GET", "servers", (_, _, _) => Results.Json(new
            {
                ok = true,
                plan = "free",
                servers = _locations.Select(l => new
                {
                    id = l.Id, name = l.Name, country = l.Country, countryCode = l.CountryCode, city = l.City,
                    premium = l.Premium, locked = l.Premium, host = "localhost", port = nodePort, scheme = "https",
                    username = l.Username, password = l.Password,
                }),
            }));
            Signed(app, "POST", "wg/register", (_, account, body) =>
            {
                string key = body.GetValueOrDefault("publicKey", "");
                Location? server = _locations.FirstOrDefault(l => l.Id == body.GetValueOrDefault("serverId"));
                if (server == null) return Error(404, "unknown_server");
                if (server.Premium) return Error(403, "plan_required");
                _devices.TryGetValue(key, out Device? held);
                if (held != null && held.Owner != account) return Error(409, "key_in_use");
                if (_devices.Count(d => d.Key != key && d.Value.Owner == account && d.Value.Server == server) >= 3)
                    return Error(403, "too_many_devices");
                string address = held?.Address ?? $"10.66.{++_lastAddress / 256}.{_lastAddress % 256}/32";
                _devices[key] = new Device(account, server, address);
                _onNode.Add(key);
                return Results.Json(new
                {
                    ok = true,
                    address,
                    dns = "10.66.0.1",
                    server = new
                    {
                        id = server.Id, endpoint = "localhost:51820", endpointIp = "127.0.0.1",
                        publicKey = server.PublicKey, allowedIPs = "0.0.0.0/0, ::/0", persistentKeepalive = 25,
                    },
                });
            });
            Signed(app, "POST", "wg/revoke", (_, account, body) =>
            {
                string key = body.GetValueOrDefault("publicKey", "");
                if (_devices.TryGetValue(key, out Device? held) && held.Owner == account) _devices.Remove(key);
                return Ok();
            });
            app.MapGet("/api/ip", (HttpContext ctx) => Results.Json(new { ip = ctx.Connection.RemoteIpAddress?.ToString() }));

            app.MapGet("/sync", (string pk) =>
            {
                lock (_lock) return Results.Json(new { ok = true, present = _onNode.Remove(pk) });
            });
            // Only names in Zone resolve, and a query's type parameter is ignored. Every hit
            // answers one A record (type 1) with TTL 60, and a miss gives Status 3 (NXDOMAIN) with
            // no Answer. A real DNS-JSON resolver answers for the requested record type.
            app.MapGet("/dns-query", (string name) => Zone.TryGetValue(name.TrimEnd('.'), out string? ip)
                ? Results.Json(new { Status = 0, Answer = new[] { new { name, type = 1, TTL = 60, data = ip } } }, DnsJson)
                : Results.Json(new { Status = 3 }, DnsJson));
        }

        /// <summary>
        /// Maps an /api/ route that needs a known bearer token; the handler gets the token, its
        /// account and the JSON body (empty when there is none), under the lock.
        /// </summary>
        private void Signed(WebApplication app, string method, string path,
            Func<string, Account, Dictionary<string, string>, IResult> handle) =>
            app.MapMethods("/api/" + path, new[] { method }, async (HttpContext ctx) =>
            {
                Dictionary<string, string> body = ctx.Request.HasJsonContentType()
                    ? await ctx.Request.ReadFromJsonAsync<Dictionary<string, string>>() ?? new() : new();
                string header = ctx.Request.Headers.Authorization.ToString();
                string token = header.StartsWith("Bearer ") ? header[7..] : "";
                lock (_lock)
                {
                    return _tokens.TryGetValue(token, out Account? account)
                        ? handle(token, account, body) : Error(401, "unauthorized");
                }
            });

        private IResult SignIn(Account account)
        {
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _tokens[token] = account;
            return Results.Json(new { ok = true, token, user = UserJson(account) });
        }

        private static object UserJson(Account a) =>
            new { id = a.Id, email = a.Email, plan = "free", createdAt = a.CreatedAt };

        private static IResult Ok() => Results.Json(new { ok = true });

        private static IResult Error(int status, string code) =>
            Results.Json(new { ok = false, error = code }, statusCode: status);
    }
}
