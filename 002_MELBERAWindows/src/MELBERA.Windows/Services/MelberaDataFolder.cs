using System.IO;

namespace Melbera.Windows.Services;

/// <summary>%LocalAppData%\MELBERA: the program's data for this Windows user.</summary>
public static class MelberaDataFolder
{
    public static string FullPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELBERA");
}
