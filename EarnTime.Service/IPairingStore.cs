using EarnTime.Core;

namespace EarnTime.Service;

/// <summary>
/// Whether the device has been paired with a guardian.
/// </summary>
public interface IPairingStore
{
    bool IsPaired { get; }
    /// <summary>
    /// Returns false when the credentials could not be stored.
    /// </summary>
    bool TrySave(PairingCredentials credentials);
}
