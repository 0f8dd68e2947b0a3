namespace Jalnovo.Application.Staff;

/// <summary>Request body for the deactivate / reactivate endpoints — the optimistic
/// concurrency token of the member being changed.</summary>
public sealed record RowVersionRequest(long RowVersion);
