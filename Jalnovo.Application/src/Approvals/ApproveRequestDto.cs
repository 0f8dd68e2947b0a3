namespace Jalnovo.Application.Approvals;

/// <summary>The decider's input on acceptance. Every field is optional; cancellation is a separate use case.</summary>
public sealed record ApproveRequestDto(bool? WasPoured = null);
