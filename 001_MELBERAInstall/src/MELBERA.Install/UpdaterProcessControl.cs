/*
 * Stops running copies of one executable before its files are replaced, acting only on processes
 * whose main module resolves to the expected full path. StopAllAtPathAsync finds candidates by
 * file name for up to four rounds and passes each match to StopAsync. StopAsync escalates from
 * closing the main window, to Process.Kill, to taskkill /F. Each stop step re-checks the path and
 * refuses to act on the installer's own process, and WaitAsync puts a time limit on every wait.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Melbera.Windows.Installer;

internal static class UpdaterProcessControl
{
    /// <summary>
    /// Returns false for an exited process. For a live process whose path cannot be read it throws
    /// rather than returning false, so callers abort instead of guessing. Paths are compared as
    /// full paths, ignoring case.
    /// </summary>
    internal static bool MatchesExecutable(Process process, string expectedPath)
    {
        if (process.HasExited) return false;
        try
        {
            string? actualPath = process.MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(actualPath)) throw new InvalidOperationException(
                $"Не удалось проверить путь процесса PID {process.Id}."
            );
            return string.Equals(
                Path.GetFullPath(actualPath),
                Path.GetFullPath(expectedPath),
                StringComparison.OrdinalIgnoreCase
            );
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // A read failure caused by the process exiting in the meantime counts as no match, not
            // as an error.
            if (process.HasExited) return false;
            throw new InvalidOperationException(
                $"Не удалось проверить процесс PID {process.Id}; завершение отменено (код {e.HResult}).",
                e
            );
        }
    }

    internal static async Task StopAsync(
        Process process, string expectedPath, TimeSpan grace, Action<string> log)
    {
        if (process.Id == Environment.ProcessId)
            throw new InvalidOperationException(
                "Установщик не должен завершать собственный процесс.");
        // The check is repeated here, so a process that exited after it was found is logged and
        // skipped instead of signalled.
        if (!MatchesExecutable(process, expectedPath))
        {
            log($"SKIP_NON_TARGET_OR_EXITED PID={process.Id}");
            return;
        }
        log($"TARGET PID={process.Id} EXE={Path.GetFileName(expectedPath)}");
        // A zero grace skips the polite close. StopAllAtPathAsync passes 3 seconds only in its
        // first round and zero on retries.
        if (grace > TimeSpan.Zero)
        { try { process.CloseMainWindow(); }
          catch (Exception e) when (e is Win32Exception or InvalidOperationException)
          { log($"CLOSE_WINDOW PID={process.Id} ERROR={e.HResult}"); }
          if (await WaitAsync(process, grace)) return; }
        // Only this process is killed; its child processes are left running.
        try { process.Kill(entireProcessTree: false); log($"KILL_SINGLE PID={process.Id}"); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        { log($"KILL_SINGLE PID={process.Id} ERROR={e.HResult}"); }
        if (await WaitAsync(process, TimeSpan.FromSeconds(5)))
            return;
        // This is the last resort after Kill plus a 5-second wait. If the process is still alive 5
        // seconds after taskkill, the method throws.
        await ForceSingleWithTaskKillAsync(process, expectedPath, log);
        if (!await WaitAsync(process, TimeSpan.FromSeconds(5)))
            throw new InvalidOperationException(
                $"Не удалось завершить MELBERA (PID {process.Id}). Подробности сохранены в журнале установщика.");
    }

    internal static async Task ForceSingleWithTaskKillAsync(
        Process target, string expectedPath, Action<string> log)
    {
        if (target.Id == Environment.ProcessId)
            throw new InvalidOperationException("Отказ от завершения собственного процесса.");
        if (!MatchesExecutable(target, expectedPath)) return;
        var info = new ProcessStartInfo
        {
            FileName = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System), "taskkill.exe"),
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        info.ArgumentList.Add("/PID"); info.ArgumentList.Add(target.Id.ToString());
        info.ArgumentList.Add("/F");
        using var taskkill = Process.Start(info) ?? throw new InvalidOperationException(
            "Не удалось запустить завершение процесса MELBERA.");
        // Both pipes are drained at the same time, so taskkill cannot stall on a full output
        // buffer before it exits.
        var stdout = taskkill.StandardOutput.ReadToEndAsync();
        var stderr = taskkill.StandardError.ReadToEndAsync();
        // taskkill gets 10 seconds. On timeout it is killed and the TimeoutException reaches
        // StopAsync's caller.
        if (!await WaitAsync(taskkill, TimeSpan.FromSeconds(10)))
        { try { taskkill.Kill(entireProcessTree: false); }
          catch (Exception e) when (e is Win32Exception or InvalidOperationException)
          { log($"TASKKILL_TIMEOUT ERROR={e.HResult}"); }
          throw new TimeoutException("Истекло время ожидания завершения процесса MELBERA.");
        }
        // The output is read only to drain the pipes; only the exit code is logged. WaitAsync
        // throws if draining takes longer than 5 seconds.
        await Task.WhenAll(stdout, stderr).WaitAsync(TimeSpan.FromSeconds(5));
        log($"TASKKILL_SINGLE PID={target.Id} EXIT={taskkill.ExitCode}");
    }

    internal static async Task StopAllAtPathAsync(string expectedPath, Action<string> log)
    {
        string processName = Path.GetFileNameWithoutExtension(expectedPath);
        // A round that finds no matching process ends normally. Finding matches in all four rounds
        // means copies keep restarting, which throws after the loop. There is a 200 ms pause
        // between rounds.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            bool found = false;
            Process[] snapshot = Process.GetProcessesByName(processName);
            // The finally block disposes every snapshot entry, including non-matches, even when
            // StopAsync throws.
            try
            {
                foreach (Process process in snapshot)
                {
                    if (process.Id == Environment.ProcessId
                        || !MatchesExecutable(process, expectedPath)) continue;
                    found = true;
                    await StopAsync(
                        process, expectedPath,
                        attempt == 0 ? TimeSpan.FromSeconds(3) : TimeSpan.Zero, log);
                }
            }
            finally { foreach (Process process in snapshot) process.Dispose(); }
            if (!found) return;
            await Task.Delay(200);
        }
        throw new InvalidOperationException(
            "MELBERA повторно запускается во время обновления. Обновление остановлено до замены файлов.");
    }

    /// <summary>
    /// When the timeout cancels the wait, the method returns a final HasExited check, so a process
    /// that exits right at the deadline still counts as stopped.
    /// </summary>
    private static async Task<bool> WaitAsync(Process process, TimeSpan timeout)
    {
        if (process.HasExited) return true;
        using var cancellation = new CancellationTokenSource(timeout);
        try { await process.WaitForExitAsync(cancellation.Token); return true; }
        catch (OperationCanceledException) { return process.HasExited; }
    }
}
