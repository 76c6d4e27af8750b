using System.Text.Json;
using System.Text.Json.Serialization;

namespace EarnTime.Core;

/// <summary>
/// The device's child roster: each child with an active flag and their PIN verifier.
/// One child is active at a time.
/// </summary>
public sealed record ChildSwitchRoster(IReadOnlyList<SwitchRosterChild> Children)
{
  /// <summary>The child whose account this device is currently acting on. Null only on a
  /// roster that holds no active child.</summary>
  public SwitchRosterChild? ActiveChild => Children.FirstOrDefault(c => c.Active);

  /// <summary>The roster entry for a child by Id, active or not.</summary>
  public SwitchRosterChild? FindById(string childId) =>
    Children.FirstOrDefault(c => string.Equals(c.Id, childId, StringComparison.OrdinalIgnoreCase));

  /// <summary>True when a switch is even possible — more than one child on the device.</summary>
  public bool HasSiblings => Children.Count > 1;

  /// <summary>This roster re-aimed at another child: that child becomes the only active
  /// one.</summary>
  public ChildSwitchRoster WithActive(string childId) => new(
    Children.Select(c => c with
    {
      Active = string.Equals(c.Id, childId, StringComparison.OrdinalIgnoreCase)
    }).ToList());

  /// <summary>The UI-safe subset: id, name, PIN presence, and the active flag — no salt,
  /// no hash.</summary>
  public SwitchScreenRoster ToScreen() => new(Children
    .Select(c => new SwitchScreenChild(c.Id, c.Name, c.HasPin, c.Active))
    .ToList());
}

/// <summary>One roster entry. Salt and hash are null when the child has no PIN. Property
/// names are camelCase over the wire.</summary>
public sealed record SwitchRosterChild(
  [property: JsonPropertyName("id")] string Id,
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("active")] bool Active,
  [property: JsonPropertyName("hasPin")] bool HasPin,
  [property: JsonPropertyName("pinSalt")] string? PinSalt,
  [property: JsonPropertyName("pinHash")] string? PinHash);

/// <summary>
/// The roster as the picker renders it: ids, names, PIN presence, the active flag — and
/// never a salt or hash.
/// </summary>
public sealed record SwitchScreenRoster(
  [property: JsonPropertyName("children")] List<SwitchScreenChild> Children)
{
  /// <summary>
  /// One shared options instance serves both directions; nothing turns on case-insensitive
  /// matching, so JSON keys must match the camelCase names exactly.
  /// </summary>
  private static readonly JsonSerializerOptions Json = new()
  {
    // Every member is written, null or not.
    DefaultIgnoreCondition = JsonIgnoreCondition.Never,
  };

  public string ToJson() => JsonSerializer.Serialize(this, Json);

  /// <summary>Parse a roster payload; keys outside the children array are ignored. Null
  /// on anything that does not hold a roster.</summary>
  public static SwitchScreenRoster? FromJson(string json)
  {
    // Blank input returns null before the parser sees it.
    if (string.IsNullOrWhiteSpace(json)) return null;
    try
    {
      // The literal "null" yields a null roster here.
      var roster = JsonSerializer.Deserialize<SwitchScreenRoster>(json, Json);
      // A payload whose children key is absent, null or differently cased leaves Children null;
      // that counts as no roster, so callers never get one with a null list.
      return roster?.Children is null ? null : roster;
    }
    catch (JsonException)
    {
      // Malformed JSON or a value of the wrong type ends here as null rather than an exception.
      return null;
    }
  }
}

/// <summary>One child as the picker sees them. <paramref name="HasPin"/> is what the
/// roster claims.</summary>
public sealed record SwitchScreenChild(
  [property: JsonPropertyName("id")] string Id,
  [property: JsonPropertyName("name")] string Name,
  [property: JsonPropertyName("hasPin")] bool HasPin,
  [property: JsonPropertyName("active")] bool Active);
