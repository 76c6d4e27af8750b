/*
 * Result of one evaluation: action, reason, minutes left, warning threshold and stale-grant flag.
 */
namespace EarnTime.Core;

public sealed record EnforcementState(
    EnforcementAction Action,
    DenyReason Reason,
    int MinutesRemaining,
    int? WarningAtMinutes,
    bool RunningOnStaleGrant);
