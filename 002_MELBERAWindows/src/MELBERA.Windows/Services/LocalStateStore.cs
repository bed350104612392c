/*
 * Loads and saves LocalState as indented JSON using the Web defaults (camelCase names,
 * case-insensitive reading), in a given directory or the data folder. Load returns defaults when
 * the file is missing. When the file cannot be read or parsed, Load renames it to a timestamped
 * state.broken file, sets LastRecoveryWarning and returns defaults. Save writes a .tmp file first
 * and then moves it over state.json.
 */
using System.IO;
using System.Text.Json;
using Melbera.Windows.Models;

namespace Melbera.Windows.Services;

/// <summary>
/// Keeps <see cref="LocalState"/> as state.json in the program's data folder.
/// An unreadable file is moved aside and the defaults are used.
/// </summary>
public sealed class LocalStateStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _directory;
    private readonly string _path;

    public LocalStateStore(string? directory = null)
    {
        _directory = directory ?? MelberaDataFolder.FullPath;
        _path = Path.Combine(_directory, "state.json");
    }

    public string? LastRecoveryWarning { get; private set; }

    public LocalState Load()
    {
        // The warning is cleared on each Load, so it reflects only the latest call.
        LastRecoveryWarning = null;
        if (!File.Exists(_path)) return new LocalState();
        try
        {
            return JsonSerializer.Deserialize<LocalState>(File.ReadAllText(_path), Json)
                   ?? throw new JsonException("state.json is empty.");
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // The name uses local time to the second, so a second failure within the same second
            // overwrites the earlier aside file.
            var aside = Path.Combine(_directory, $"state.broken-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            try
            {
                File.Move(_path, aside, overwrite: true);
                LastRecoveryWarning = "Локальные настройки MELBERA повреждены и сброшены. " +
                                      $"Прежний файл сохранён: {aside}";
            }
            catch (Exception moveError) when (moveError is IOException or UnauthorizedAccessException)
            {
                // When the move fails, the broken file stays in place, and the next Load meets it
                // again.
                LastRecoveryWarning = "Локальные настройки MELBERA не читаются и сброшены на время работы.";
            }
            return new LocalState();
        }
    }

    public void Save(LocalState state)
    {
        Directory.CreateDirectory(_directory);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, Json));
        // Because the full content lands in the temporary file first, a crash while writing leaves
        // the previous state.json rather than a half-written one.
        File.Move(temporary, _path, overwrite: true);
    }
}
