/*
 * Event data for an Xray process that exited on its own: the run generation, an optional exit code
 * and a text detail.
 */
namespace Melbera.Windows.Services;

public sealed class XrayUnexpectedExitEventArgs : EventArgs
{
    public XrayUnexpectedExitEventArgs(long generation, int? exitCode, string detail)
    {
        Generation = generation;
        ExitCode = exitCode;
        Detail = detail;
    }

    public long Generation { get; }

    public int? ExitCode { get; }

    public string Detail { get; }
}
