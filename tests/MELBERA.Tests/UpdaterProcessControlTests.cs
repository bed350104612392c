/*
 * Starts two copies of /bin/sleep that share one file name in separate temporary folders. The test
 * checks that UpdaterProcessControl.StopAllAtPathAsync ends only the process whose executable path
 * matches, and that it logs a TARGET line with that process's PID.
 */
using System.Diagnostics;
using Melbera.Windows.Installer;

namespace Melbera.Tests;

public sealed class UpdaterProcessControlTests
{
    [Fact]
    public async Task StopsOnlyTheProcessThatRunsFromTheGivenPath()
    {
        // One short name (at most 15 characters, as Linux keeps it) in two folders.
        var target = CopyOfSleep();
        var other = CopyOfSleep();
        using var targetProcess = Process.Start(target, "60");
        using var otherProcess = Process.Start(other, "60");
        var log = new List<string>();
        try
        {
            // Both processes have the same name, so only the executable path tells them apart.
            await UpdaterProcessControl.StopAllAtPathAsync(target, log.Add);

            Assert.True(targetProcess.HasExited);
            Assert.False(otherProcess.HasExited);
            Assert.Contains(log, line => line.StartsWith($"TARGET PID={targetProcess.Id}"));
        }
        finally
        {
            otherProcess.Kill();
            targetProcess.Kill();
            Directory.Delete(Path.GetDirectoryName(target)!, true);
            Directory.Delete(Path.GetDirectoryName(other)!, true);
        }
    }

    private static string CopyOfSleep()
    {
        // CreateTempSubdirectory makes a new folder on every call, so both copies can use the name
        // melbera-sleep.
        var path = Path.Combine(Directory.CreateTempSubdirectory("melbera-setup-").FullName, "melbera-sleep");
        File.Copy("/bin/sleep", path);
        return path;
    }
}
