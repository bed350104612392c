/*
 * Result of an external command run: its exit code, output and error text.
 */
namespace Melbera.Windows.Management;

public sealed record StartupTaskCommandResult(int ExitCode, string Output, string Error);
