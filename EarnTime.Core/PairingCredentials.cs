/*
 * Plain records holding a pairing session's token, link and expiry, plus device credentials and
 * names.
 */
namespace EarnTime.Core;

public sealed record PairingSession(string Token, string Link, DateTimeOffset ExpiresAt);

public sealed record PairingCredentials(
    string DeviceId,
    string DeviceToken,
    string PanicSecret,
    string ChildName,
    string FamilyName);
