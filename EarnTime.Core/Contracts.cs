namespace EarnTime.Core;

/// <summary>Why the agent refused a submitted grant.</summary>
public enum GrantRejection
{
    /// <summary>
    /// None is the first value, so it is the default of an unset field.
    /// </summary>
    None,
    Malformed,
    BadSignature,
    Expired,
    WrongDevice,
}

/// <summary>Outcome of one poll of a pending pairing code.</summary>
public enum PairingPollResult
{
    Pending,
    Claimed,
    Expired,
}
