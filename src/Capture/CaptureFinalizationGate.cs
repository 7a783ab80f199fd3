namespace D4BuildGenerator.Capture;

/// <summary>Carries a capture-queue drain finished during a run to the run's end.
/// Returns true only for the last finished run of a drained queue: an earlier concurrent run must not fire
/// while a later run still uses the controls.</summary>
internal sealed class CaptureFinalizationGate
{
    private bool _drainedDuringRun;

    public bool QueueDrained(bool runInProgress)
    {
        // A drain during a run is remembered and reported at the run's end instead.
        if (runInProgress) { _drainedDuringRun = true; return false; }
        _drainedDuringRun = false;
        return true;
    }

    public bool RunFinished(bool queueIsBusy, bool anotherRunInProgress)
    {
        if (!_drainedDuringRun || queueIsBusy || anotherRunInProgress) { return false; }
        // Clearing the flag makes one drain fire at most once.
        _drainedDuringRun = false;
        return true;
    }
}
