namespace EarnTime.Core;

/// <summary>Whether the update offer could be reached, and the token it returned.</summary>
public sealed record UpdateOfferCall(bool Reached, string? Token);
