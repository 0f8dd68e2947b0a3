namespace Jalnovo.Application.Tickets;

/// <summary>Result codes for actions taken on a ticket.</summary>
public static class ActionCodes
{
    /// <summary>
    /// Strings in responses; clients match on the value.
    /// </summary>
    public const string RequestPending = "request_pending";
    public const string NotVoidable    = "not_voidable";
}
