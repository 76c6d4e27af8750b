namespace EarnTime.Core;

/// <summary>
/// Whether the local emergency unlock is currently in effect.
/// </summary>
public sealed class PanicUnlockState
{
    private DateTimeOffset? _activeUntil;

    public bool IsActive(DateTimeOffset now)
    {
        // The unlock ends exactly at _activeUntil. Null means never activated or cancelled.
        return _activeUntil is not null && now < _activeUntil;
    }

    public DateTimeOffset? ActiveUntil => _activeUntil;

    public void Activate(DateTimeOffset now)
    {
        // Measured from activation, not from the end of the code's period.
        _activeUntil = now + PanicUnlock.Duration;
    }

    /// <summary>
    /// A valid grant outranks it.
    /// </summary>
    public void CancelOnFreshGrant()
    {
        _activeUntil = null;
    }
}
