using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MibeZa.Core.Wg.Endpoints
{
    /// <summary>
    /// Asks the system resolver. A name it cannot resolve gives an empty list, so the caller
    /// can fall back to the host name itself.
    /// </summary>
    public sealed class SystemResolver : IResolver
    {
        public async Task<IReadOnlyList<string>> ResolveAsync(string host)
        {
            try
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                return addresses.Select(a => a.ToString()).ToList();
            }
            catch (Exception e) when (e is SocketException or ArgumentException)
            {
                return Array.Empty<string>();
            }
        }
    }
}
