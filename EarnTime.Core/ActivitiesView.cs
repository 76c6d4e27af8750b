namespace EarnTime.Core;

/// <summary>How the panel shows a time request's answer.</summary>
public enum ReplyKind { Waiting, Granted, TaskOffered, Declined, Closed }

/// <summary>How the strip shows a quest.</summary>
public enum QuestState { Open, Done, Revoked, Locked }

/// <summary>
/// One line of the child's reply panel. <see cref="Note"/> is a parent-authored sentence and is shown trimmed, or null when blank.
/// </summary>
public sealed record ReplyLine(string Id, ReplyKind Kind, int RequestedMinutes, int? GrantedMinutes, string? Note, string? TaskTitle, DateTimeOffset CreatedAt);

/// <summary>One quest in the panel. <see cref="RevokeNote"/> is trimmed, or null when blank.</summary>
public sealed record QuestLine(string Id, string Title, int Minutes, QuestState State, string? RevokeNote, bool FromRequest);

/// <summary>
/// Builds the reply panel and the quest strip from one synced activity set. Quests show as locked while nobody is signed in.
/// </summary>
public static class ActivitiesView
{
    /// <summary>Most replies the panel holds at once, newest first.</summary>
    public const int MaxReplies = 3;

    /// <summary>Newest replies first, at most three.</summary>
    public static IReadOnlyList<ReplyLine> Replies(ChildActivities activities)
    {
        ArgumentNullException.ThrowIfNull(activities);
        // Ties on CreatedAt keep the synced order, and the three are taken only after sorting, so
        // they are always the newest.
        return activities.Requests
            .OrderByDescending(request => request.CreatedAt)
            .Take(MaxReplies)
            .Select(request => new ReplyLine(request.Id, KindOf(request.Status), request.RequestedMinutes, request.GrantedMinutes, string.IsNullOrWhiteSpace(request.Note) ? null : request.Note!.Trim(), TitleOf(activities, request), request.CreatedAt))
            .ToArray();
    }

    /// <summary>
    /// Open quests first, the rest after. <see cref="QuestLine.FromRequest"/> marks the quests a request was answered with.
    /// </summary>
    public static IReadOnlyList<QuestLine> Quests(ChildActivities activities)
    {
        ArgumentNullException.ThrowIfNull(activities);
        // Ordinal matching here agrees with the title lookup in TitleOf.
        var offered = activities.Requests
            .Where(request => request.Status == "task_assigned" && request.AssignedQuestId is not null)
            .Select(request => request.AssignedQuestId!)
            .ToHashSet(StringComparer.Ordinal);
        var signedIn = activities.ChildId is not null;
        // False sorts before true, so open quests lead, and the stable sort keeps the synced order
        // within each group.
        return activities.Quests
            .Select(quest => new QuestLine(quest.Id, quest.Title, quest.Minutes, StateOf(quest, signedIn), string.IsNullOrWhiteSpace(quest.RevokeNote) ? null : quest.RevokeNote!.Trim(), offered.Contains(quest.Id)))
            .OrderBy(line => line.State != QuestState.Open)
            .ToArray();
    }

    /// <summary>
    /// Any status not listed, including a different letter case, shows as Closed.
    /// </summary>
    private static ReplyKind KindOf(string status) => status switch
    {
        "pending" => ReplyKind.Waiting,
        "approved" => ReplyKind.Granted,
        "task_assigned" => ReplyKind.TaskOffered,
        "denied" => ReplyKind.Declined,
        _ => ReplyKind.Closed,
    };

    private static QuestState StateOf(ChildQuest quest, bool signedIn)
    {
        // Revoked is checked first, so a revoked quest shows as Revoked even when it can no longer
        // be completed.
        if (quest.RevokedAt is not null) { return QuestState.Revoked; }
        if (!quest.CanComplete) { return QuestState.Done; }
        return signedIn ? QuestState.Open : QuestState.Locked;
    }

    private static string? TitleOf(ChildActivities activities, ChildTimeRequest request)
    {
        if (request.Status != "task_assigned" || request.AssignedQuestId is null) { return null; }
        // A quest missing from the set leaves the title null. With duplicate ids, the first quest
        // wins.
        return activities.Quests.FirstOrDefault(quest => string.Equals(quest.Id, request.AssignedQuestId, StringComparison.Ordinal))?.Title;
    }
}
