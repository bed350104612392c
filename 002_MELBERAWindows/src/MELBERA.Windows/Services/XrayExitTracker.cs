/*
 * Tracks one run of the Xray process, identified by a positive generation, with a lock-free state
 * that moves from Starting to Active through TryMarkStarted. MarkIntentionalStop and ObserveExit
 * race to move it into a final state, so an exit that follows a deliberate stop is not reported.
 * ObserveExit returns true at most once, and only when the process left Active by itself.
 */
namespace Melbera.Windows.Services;

public sealed class XrayExitTracker
{
    private const int Starting = 0;
    private const int Active = 1;
    private const int IntentionalStop = 2;
    private const int ExitedDuringStartup = 3;
    private const int UnexpectedExitClaimed = 4;

    /// <summary>
    /// Starts at 0, which is Starting.
    /// </summary>
    private int _state;

    public XrayExitTracker(long generation)
    {
        if (generation <= 0) throw new ArgumentOutOfRangeException(nameof(generation));
        Generation = generation;
    }

    public long Generation { get; }

    public bool IsActive => Volatile.Read(ref _state) == Active;

    /// <summary>
    /// Reacts to an exit only when nothing is running and the exit belongs to the newest run. For
    /// example, exit generation 3 against latest 4 returns false.
    /// </summary>
    public static bool ShouldSynchronizeAppState(
        long exitGeneration,
        long latestGeneration,
        bool runtimeRunning)
        => !runtimeRunning && exitGeneration == latestGeneration;

    /// <summary>
    /// Succeeds only from Starting. It fails if a stop or an exit got there first.
    /// </summary>
    public bool TryMarkStarted()
        => Interlocked.CompareExchange(ref _state, Active, Starting) == Starting;

    public void MarkIntentionalStop()
    {
        while (true)
        {
            var current = Volatile.Read(ref _state);
            // Final states are left untouched, so a stop that arrives after an exit does not hide
            // that the exit happened.
            if (current is IntentionalStop or ExitedDuringStartup or UnexpectedExitClaimed) return;
            // If the state changed between the read and the swap, the loop reads it again and
            // retries.
            if (Interlocked.CompareExchange(ref _state, IntentionalStop, current) == current) return;
        }
    }

    /// <summary>
    /// Exit during Starting is recorded but returns false. Exit from Active returns true only to
    /// the caller whose swap succeeds. After an intentional stop or an earlier claim it returns
    /// false.
    /// </summary>
    public bool ObserveExit()
    {
        while (true)
        {
            switch (Volatile.Read(ref _state))
            {
                case Starting:
                    if (Interlocked.CompareExchange(ref _state, ExitedDuringStartup, Starting) == Starting)
                        return false;
                    // A lost swap means the state just changed, so the switch runs again on the
                    // new value.
                    break;
                case Active:
                    if (Interlocked.CompareExchange(ref _state, UnexpectedExitClaimed, Active) == Active)
                        return true;
                    break;
                default:
                    return false;
            }
        }
    }
}
