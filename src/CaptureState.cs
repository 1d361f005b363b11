namespace Consierge;

/// <summary>The only states in the core life cycle.</summary>
public sealed class CaptureState
{
    public CapturePhase Phase { get; private set; }

    /// <summary>
    /// Begin and Complete both increment this, so each take has its own value.
    /// </summary>
    public long Revision { get; private set; }

    public bool Begin()
    {
        // Starting while another capture is active is deliberately ignored.
        if (Phase != CapturePhase.Idle) return false;
        Revision++;
        Phase = CapturePhase.Recording;
        return true;
    }

    public bool Accept()
    {
        // Do not close a capture that was already closed by another event.
        if (Phase != CapturePhase.Recording) return false;
        Phase = CapturePhase.Processing;
        return true;
    }

    /// <summary>
    /// A callback is current only for the same take and while that take is not idle.
    /// </summary>
    public bool IsCurrent(long revision) => revision == Revision && Phase != CapturePhase.Idle;

    public void Complete()
    {
        // Allowed from any phase, including Idle, and still invalidates the old revision.
        Revision++;
        Phase = CapturePhase.Idle;
    }

    public void Cancel() => Complete();
}
