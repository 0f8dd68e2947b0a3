/*
 * Fixed result strings the ticket writes return. Only two carry a ticket_ prefix, so callers must
 * match each exact value.
 */
namespace Jalnovo.Application.Tickets;

/// <summary>Result codes the ticket writes hand back.</summary>
public static class TicketCodes
{
    public const string Locked     = "ticket_locked";
    public const string DayClosed  = "day_closed";
    public const string TableInUse = "table_in_use";
    public const string NotYours   = "ticket_not_yours";
    public const string TableTaken = "table_taken";
}
