/*
 * Immutable record tying a tamper signal to detail text and a timestamp.
 */
namespace EarnTime.Core;

public sealed record TamperReport(TamperSignal Signal, string Detail, DateTimeOffset At);
