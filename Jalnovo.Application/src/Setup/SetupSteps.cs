namespace Jalnovo.Application.Setup;

/// <summary>The wizard's steps, in the order it shows them.</summary>
public static class SetupSteps
{
    public static readonly IReadOnlyList<string> All = ["business", "admin", "devices", "menu", "stock", "licence"];

    /// <summary>Finish needs business, admin and licence; the rest can be done later from the admin site.</summary>
    public static readonly IReadOnlySet<string> Skippable = new HashSet<string> { "devices", "menu", "stock" };
}

/// <summary>One step: Todo, InProgress, Done or Skipped, with the operator's summary.</summary>
public sealed record SetupStepDto(string Key, string Status, string? Summary);

/// <summary>What the wizard shows; progress and the business are only filled in for the unlocked session.</summary>
public sealed record SetupStatusDto(
    bool IsComplete,
    bool Unlocked,
    DateTimeOffset? LockedUntil,
    IReadOnlyList<SetupStepDto> Steps,
    string? NextStep,
    string? BusinessType,
    string? BusinessName);

/// <summary>Whether setup is complete, held for the whole process: the host sets it at start from
/// <see cref="SetupFlow.InProgress"/> and reads it on each request; <see cref="SetupFlow.Finish"/>
/// sets it once setup is saved.</summary>
public sealed class SetupGate
{
    private volatile bool _complete;

    public bool IsComplete => _complete;

    public void Set(bool complete) => _complete = complete;
}

/// <summary>The file the setup token (and a reset-admin code) is written to, next to the server,
/// for whoever sits at it to read.</summary>
public interface ISetupTokenFile
{
    string Path { get; }
    string? Read();
    void Write(string token);
    void Delete();
}
