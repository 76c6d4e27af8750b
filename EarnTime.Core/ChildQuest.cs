using System.Text.Json.Serialization;

namespace EarnTime.Core;

/// <summary>
/// One quest as the child sees it on their own machine. <para>
/// It carries the part the child acts on: the title, the reward, whether they have
/// already done it today, and, if the parent took a claim back, when and why.
/// </para>
/// </summary>
/// <param name="ChildId">Which child this quest belongs to; null when it was not stamped
/// with one.</param>
public sealed record ChildQuest(
  string Id,
  string Title,
  int Minutes,
  bool DoneToday,
  string? CompletionId,
  DateTimeOffset? RevokedAt,
  string? RevokeNote,
  bool Archived,
  string? ChildId = null)
{

  /// <summary>Shortest reward a quest can grant.</summary>
  public const int MinMinutes = 5;
  /// <summary>Longest reward a quest can grant.</summary>
  public const int MaxMinutes = 240;
  /// <summary>Longest allowed title.</summary>
  public const int MaxTitleLength = 80;

  /// <summary>Whether this quest can be claimed: it is not archived, not done today, has
  /// no completion yet, and was not revoked.</summary>
  [JsonIgnore]
  public bool CanComplete => !Archived && !DoneToday && CompletionId == null && RevokedAt == null;

  /// <summary>
  /// Derived, so not serialized. Id must parse as a Guid, Title must be non-blank and at most 80
  /// chars, and Minutes must lie in 5..240 inclusive: 5 and 240 pass, 4 and 241 fail.
  /// </summary>
  [JsonIgnore]
  public bool IsValid => Guid.TryParse(Id, out _)
    && !string.IsNullOrWhiteSpace(Title) && Title.Length <= MaxTitleLength
    && Minutes is >= MinMinutes and <= MaxMinutes;
}
