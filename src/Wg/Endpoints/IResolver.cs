using System.Collections.Generic;
using System.Threading.Tasks;

namespace MibeZa.Core.Wg.Endpoints
{
    /// <summary>Resolves a host name to its addresses, written as strings.</summary>
    public interface IResolver
    {
        Task<IReadOnlyList<string>> ResolveAsync(string host);
    }
}
