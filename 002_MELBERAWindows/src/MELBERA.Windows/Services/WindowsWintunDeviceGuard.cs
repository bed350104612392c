using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Melbera.Windows.Services;

/// <summary>
/// Removes a Wintun adapter that Xray left on the system after it stopped.
/// </summary>
public static class WindowsWintunDeviceGuard
{
    // Сетевые подключения Windows: {NetCfgInstanceId}\Connection хранит имя и PnP-устройство адаптера.
    private const string NetworkClassKey =
        @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";

    public static async Task RemoveAsync(string? tunName, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tunName))
        {
            return;
        }

        // Xray удаляет свой адаптер при остановке сам; ждём его немного, прежде чем убирать вручную.
        for (var attempt = 0; attempt < 10 && AdapterExists(tunName); attempt++)
        {
            await Task.Delay(200, ct);
        }
        if (!AdapterExists(tunName) || FindPnpInstanceId(tunName) is not { } instanceId)
        {
            return;
        }
        // Очистка выполняется по возможности: оставшийся адаптер не мешает следующему подключению.
        await new WindowsCommandRunner("pnputil.exe").RunAsync(["/remove-device", instanceId], ct);
    }

    private static bool AdapterExists(string name)
        => NetworkInterface.GetAllNetworkInterfaces()
            .Any(nic => string.Equals(nic.Name, name, StringComparison.OrdinalIgnoreCase));

    private static string? FindPnpInstanceId(string name)
    {
        using var network = Registry.LocalMachine.OpenSubKey(NetworkClassKey);
        if (network is null)
        {
            return null;
        }
        foreach (var interfaceId in network.GetSubKeyNames())
        {
            using var connection = network.OpenSubKey(interfaceId + @"\Connection");
            if (string.Equals(connection?.GetValue("Name") as string, name, StringComparison.OrdinalIgnoreCase))
            {
                return connection?.GetValue("PnPInstanceId") as string;
            }
        }
        return null;
    }
}
