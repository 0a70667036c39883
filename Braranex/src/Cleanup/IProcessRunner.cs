using System;
using System.Threading;
using System.Threading.Tasks;
using Braranex.Core.Abstractions;

namespace Cleanup
{
    public interface IProcessRunner
    {
        /// <summary>
        /// Asynchronously executes a Windows process command.
        /// </summary>
        Task<ProcessExecutionResult> RunProcessAsync(string fileName, string arguments, TimeSpan timeout, CancellationToken cancellationToken = default);
    }
}
