using Jalnovo.Domain.Common;

namespace Jalnovo.Application.Tickets;

/// <summary>Standardised business reasons. These are the predefined lists behind each action sheet's picker.
/// The picked reason and an optional note make up the audit row's reason text.</summary>
public static class ActionReasons
{
    /// <summary>Reasons for voiding a line.</summary>
    public static readonly IReadOnlyList<string> Void =
    [
        "Wrong item",
        "Customer changed mind",
        SpilledOrBroken,
        Other,
    ];

    /// <summary>Reasons for a complimentary drink.</summary>
    public static readonly IReadOnlyList<string> Gift =
    [
        "Regular customer",
        "House",
        "Compensation",
        Other,
    ];

    /// <summary>Reasons for a discount.</summary>
    public static readonly IReadOnlyList<string> Discount =
    [
        "Regular customer",
        "Promotion",
        "Compensation",
        Other,
    ];

    /// <summary>The free-text fallback; requires a note.</summary>
    public const string Other = "Other";

    /// <summary>Void: the line was spilled or broken.</summary>
    public const string SpilledOrBroken = "Spilled or broken";

    /// <summary>The longest note allowed.</summary>
    public const int MaxNoteLength = 200;

    /// <summary>The audit's reason text: a reason picked from the sheet's predefined list. When the reason is
    /// "<see cref="Other"/>", a note is required and appended. A value outside the list is rejected, so the waiter picks and nobody types.</summary>
    public static string Text(IReadOnlyList<string> allowed, string? reason, string? note)
    {
        var clean = reason?.Trim() ?? "";
        // Matching ignores case but returns the list's own spelling, so "other" becomes "Other"
        // and the audit text stays consistent.
        var chosen = allowed.FirstOrDefault(r => string.Equals(r, clean, StringComparison.OrdinalIgnoreCase))
            ?? throw new DomainException("Choose a reason.", "reason_required");
        // The note is checked before the branch, so an overlong note is rejected even when the
        // reason does not use it.
        var extra = Note(note);
        // Safe as an ordinal comparison because chosen always comes from the list, never from the
        // raw input.
        if (chosen == Other)
        {
            // "Other" is the escape hatch: the note is what says what it was.
            return extra is null ? throw new DomainException($"Add a note for \"{Other}\".", "note_required")
                : $"{Other}: {extra}";
        }
        // For any reason but "Other", a valid note is dropped from the returned text.
        return chosen;
    }

    /// <summary>An optional note, trimmed and capped; <c>null</c> when blank.</summary>
    public static string? Note(string? note)
    {
        var c = note?.Trim();
        // The cap applies after trimming: 205 characters with five surrounding spaces still pass
        // at 200.
        if (c is not null && c.Length > MaxNoteLength)
            throw new DomainException($"A note can be at most {MaxNoteLength} characters.");
        // Whitespace-only input trims to empty and comes back as null, same as no note.
        return string.IsNullOrEmpty(c) ? null : c;
    }

    /// <summary>A caller's own free-text reason, with the same cap. A blank reason throws when required; otherwise it gives an empty string.</summary>
    public static string FreeText(string? reason, bool required)
    {
        var n = Note(reason);
        // When not required, a blank reason gives "" rather than null, matching ActionSummary's
        // empty Reason.
        return required && n is null ? throw new DomainException("Give a reason.", "reason_required") : n ?? "";
    }
}
