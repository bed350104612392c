/*
 * Computes rates by taking the difference of the TUN interface's cumulative byte counters between
 * calls to Sample and dividing it by the Stopwatch time since the previous call. The first sample
 * after Reset, or after the TUN was missing, returns zeros and only records the baseline.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace Melbera.Windows.Services;

public sealed record ThroughputSample(double DownloadBytesPerSecond, double UploadBytesPerSecond);

/// <summary>
/// Download and upload rates of MELBERA's TUN interface, from its byte counters
/// since the previous sample.
/// </summary>
public sealed class NetworkThroughputMonitor
{
    private readonly Stopwatch _clock = new();
    private long _received;
    private long _sent;

    public void Reset() => _clock.Reset();

    public ThroughputSample Sample()
    {
        var tun = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(nic =>
            nic.OperationalStatus == OperationalStatus.Up && WindowsOutboundInterfaceSelector.IsMelberaTun(nic));
        if (tun is null)
        {
            // Stopping the clock makes the next sample after the TUN reappears a baseline only.
            _clock.Reset();
            return new ThroughputSample(0, 0);
        }

        var statistics = tun.GetIPStatistics();
        var received = statistics.BytesReceived;
        var sent = statistics.BytesSent;
        var previous = _clock.IsRunning ? _clock.Elapsed.TotalSeconds : 0;
        // Returns zero when either counter is below its stored value. Example: 3,000,000 more
        // bytes received over 1.5 s gives 2,000,000 B/s.
        var sample = previous > 0 && received >= _received && sent >= _sent
            ? new ThroughputSample((received - _received) / previous, (sent - _sent) / previous)
            : new ThroughputSample(0, 0);
        _received = received;
        _sent = sent;
        _clock.Restart();
        return sample;
    }
}
