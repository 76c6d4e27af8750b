using EarnTime.Core;

namespace EarnTime.Service;

public interface IPairingClient
{
    /// <summary>
    /// The verifier hash is sent at start; the plain verifier is only given when polling. Null when
    /// the backend refuses.
    /// </summary>
    Task<PairingSession?> StartAsync(string deviceName, string verifierHash, CancellationToken cancellationToken);

    /// <summary>
    /// Asks the backend about a pairing, and returns credentials when permission has been granted.
    /// </summary>
    Task<(PairingPollResult Result, PairingCredentials? Credentials)> PollAsync(
        string token, string verifier, CancellationToken cancellationToken);
}

/// <summary>
/// Progress on a pairing, as far as the agent's display is concerned.
/// </summary>
public enum PairingProgress
{
    /// <summary>
    /// The pairing is still open and the parent has not yet granted it.
    /// </summary>
    Waiting,
    Expired,
    Paired,
}
