/*
 * Starts a real sleep process and checks that RunningAppCatalog.List reports it, killing it
 * afterwards whatever the outcome.
 */
using System.Diagnostics;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class RunningAppCatalogTests
{
    [Fact]
    public void ListFindsAProcessThatIsRunning()
    {
        using var sleeper = Process.Start("sleep", "30");
        try
        {
            var apps = RunningAppCatalog.List();

            Assert.Contains(apps, app => app.ProcessName == "sleep" && app.ToString() == "sleep");
            // When names are compared ignoring case, all of them must be distinct, so the list
            // holds one entry per process name.
            Assert.Equal(apps.Count, apps.Select(app => app.ProcessName).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        }
        finally
        {
            sleeper.Kill();
        }
    }
}
