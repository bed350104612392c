using Melbera.Windows.Models;
using Melbera.Windows.Services;

namespace Melbera.Tests;

public sealed class LocalStateStoreTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("melbera-state-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public void SavedStateLoadsBackAndMissingFileGivesDefaults()
    {
        var fresh = new LocalStateStore(_directory).Load();
        Assert.Equal((-1, true, null), (fresh.ManualNodeIndex, fresh.SmartRuEnabled, fresh.SelectedDeviceId));

        var deviceId = Guid.NewGuid();
        new LocalStateStore(_directory).Save(new LocalState
        {
            ManualNodeIndex = 2, SmartRuEnabled = false, SelectedDeviceId = deviceId, AutoConnect = true,
            StartWithWindows = true, DirectDomains = ["bank.ru"], LastRenewalReminderKey = "3d:2027-01-31"
        });
        var store = new LocalStateStore(_directory);
        var loaded = store.Load();

        Assert.Equal((2, false, deviceId, true, true, "3d:2027-01-31"), (loaded.ManualNodeIndex, loaded.SmartRuEnabled,
            loaded.SelectedDeviceId, loaded.AutoConnect, loaded.StartWithWindows, loaded.LastRenewalReminderKey));
        Assert.Equal(["bank.ru"], loaded.DirectDomains);
        Assert.Null(store.LastRecoveryWarning);
    }

    [Fact]
    public void UnreadableFileIsKeptAsideAndDefaultsAreUsedWithAWarning()
    {
        File.WriteAllText(Path.Combine(_directory, "state.json"), "{\"manualNodeIndex\": 2, ");
        var store = new LocalStateStore(_directory);

        var state = store.Load();

        Assert.Equal((-1, true), (state.ManualNodeIndex, state.SmartRuEnabled));
        Assert.False(string.IsNullOrWhiteSpace(store.LastRecoveryWarning));
        Assert.False(File.Exists(Path.Combine(_directory, "state.json")));
        var aside = Assert.Single(Directory.GetFiles(_directory, "state.broken-*.json"));
        Assert.Equal("{\"manualNodeIndex\": 2, ", File.ReadAllText(aside));
        Assert.Contains(aside, store.LastRecoveryWarning);
    }
}
