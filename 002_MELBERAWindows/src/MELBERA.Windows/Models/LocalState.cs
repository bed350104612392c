namespace Melbera.Windows.Models;

/// <summary>
/// Local settings of this Windows user, kept in state.json.
/// ManualNodeIndex -1 means AUTO.
/// </summary>
public sealed class LocalState
{
    public int ManualNodeIndex { get; set; } = -1;
    public bool SmartRuEnabled { get; set; } = true;
    public Guid? SelectedDeviceId { get; set; }
    public bool AutoConnect { get; set; }
    public bool StartWithWindows { get; set; }
    public List<string> DirectDomains { get; set; } = [];
    public List<string> ProxyDomains { get; set; } = [];
    public List<string> DirectProcesses { get; set; } = [];
    public string? LastRenewalReminderKey { get; set; }
}
