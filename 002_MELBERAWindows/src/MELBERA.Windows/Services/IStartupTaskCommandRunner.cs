/*
 * Declares a contract for asynchronously running a startup-task command from its arguments and
 * returning a result.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Melbera.Windows.Management;
using Melbera.Windows.Models;

namespace Melbera.Windows.Services;

public interface IStartupTaskCommandRunner
{
    /// <summary>
    /// Cancellation is optional, since the token defaults to none.
    /// </summary>
    Task<StartupTaskCommandResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken ct = default);
}
