using System.Security.Cryptography;
using System.Text;

namespace EarnTime.Core;

/// <summary>The outcome of checking a typed PIN against the roster.</summary>
public enum SwitchPinResult { Accepted, WrongPin, Malformed, PhoneOnly }

/// <summary>
/// The switching device's half of the per-child PIN check: the roster holds salt +
/// SHA-256(salt ∥ pin); the device recomputes that same formula over the typed pin and
/// compares. Format: 4 ASCII digits.
/// </summary>
public static class ChildSwitchPolicy
{
  /// <summary>Required PIN length.</summary>
  public const int DevicePinLength = 4;

  /// <summary>True when <paramref name="pin"/> is exactly 4 ASCII digits.</summary>
  public static bool IsWellFormedPin(string pin) =>
    pin.Length == DevicePinLength && pin.All(char.IsAsciiDigit);

  /// <summary>SHA-256(salt ∥ pin) as lowercase hex.</summary>
  public static string HashPin(string salt, string pin) =>
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + pin))).ToLowerInvariant();

  /// <summary>Verify a typed PIN against the device's local roster entry.
  /// <see cref="SwitchPinResult.PhoneOnly"/> when the roster holds no verifier; otherwise
  /// the hashes are compared in constant time.</summary>
  public static SwitchPinResult VerifyPin(SwitchRosterChild child, string typedPin)
  {
    // With no stored verifier nothing is checked here; PhoneOnly wins even over malformed input.
    if (!child.HasPin || child.PinSalt is null || child.PinHash is null)
      return SwitchPinResult.PhoneOnly;
    // Format is checked first, so Malformed stays apart from WrongPin.
    if (!IsWellFormedPin(typedPin)) return SwitchPinResult.Malformed;

    var expected = HashPin(child.PinSalt, typedPin);
    return CryptographicOperations.FixedTimeEquals(
      Encoding.ASCII.GetBytes(expected),
      Encoding.ASCII.GetBytes(child.PinHash.ToLowerInvariant()))
      ? SwitchPinResult.Accepted
      : SwitchPinResult.WrongPin;
  }

  /// <summary>The child a grant belongs to: its own child id, else the paired child.</summary>
  public static string GrantChildId(GrantPayload grant, string pairedChildId) =>
    grant.ChildId ?? pairedChildId;

  /// <summary>Store a grant's token under the child it belongs to.</summary>
  public static void CacheGrant(IDictionary<string, string> grantsByChild, GrantPayload payload,
    string pairedChildId, string token)
  {
    // A later token for the same child replaces the earlier one.
    grantsByChild[GrantChildId(payload, pairedChildId)] = token;
  }
}

/// <summary>
/// Client-side wrong-PIN rate limit: five consecutive failures lock for
/// <see cref="LockDuration"/>. State lives with the caller — this type is the pure state
/// machine.
/// </summary>
public sealed class SwitchPinLockout
{
  public const int MaxAttempts = 5;
  public static readonly TimeSpan LockDuration = TimeSpan.FromSeconds(600);

  private int _wrongAttempts;
  private DateTimeOffset? _lockedUntil;

  /// <summary>True while the lock window is open; an expired lock resets the count.</summary>
  public bool IsLocked(DateTimeOffset now)
  {
    if (_lockedUntil is { } until)
    {
      // At exactly the lock end the device is unlocked.
      if (now < until) return true;
      // Expiry clears the count, so the next failure starts at one instead of relocking.
      _lockedUntil = null;
      _wrongAttempts = 0;
    }
    return false;
  }

  /// <summary>Record a failed PIN (wrong or malformed); the fifth in a row locks.</summary>
  public void RecordFailure(DateTimeOffset now)
  {
    // Counting continues during a lock: a failure at time t while locked moves the end to t + 600
    // s.
    if (++_wrongAttempts >= MaxAttempts) _lockedUntil = now + LockDuration;
  }

  /// <summary>A correct PIN resets the count (and any lock).</summary>
  public void RecordSuccess()
  {
    _wrongAttempts = 0;
    _lockedUntil = null;
  }
}
