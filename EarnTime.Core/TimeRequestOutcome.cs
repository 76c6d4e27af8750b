namespace EarnTime.Core;

/// <summary>Result of a time request, for friendly feedback.</summary>
public enum TimeRequestOutcome
{
    Sent,
    AlreadyPending,
    LimitReached,
    Offline,
    Failed,
}
