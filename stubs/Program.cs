// Stand-in servers for trying the library on this machine: starts the account backend, entry
// node agent and DNS-over-HTTPS stand-ins on 127.0.0.1:51820 and the entry node's TLS proxy on a
// second loopback port, until Ctrl+C.
using System;
using MibeZa.Stubs;

await using StandIns standIns = await StandIns.StartAsync();
Console.WriteLine($"backend, agent and DoH on {StandIns.Url}; entry node (TLS) on 127.0.0.1:{standIns.Node.Port}");
await standIns.WaitForShutdownAsync();
