/*
 * Lists services as a read-only list and stops one by service name.
 */
using System.Collections.Generic;
using Braranex.Core.Abstractions;

namespace Cleanup
{
    public interface IServiceCatalog
    {
        IReadOnlyList<ServiceEntry> ListServices();
        void StopService(string serviceName);
    }
}
