/*
 * Results of the cash book: six balance tiles for the day, and display rows that each hold one
 * entry or a rolled-up group with in/out amounts and flags.
 */
namespace Jalnovo.Application.Money;

public sealed record CashBookTiles(
    decimal CashOnHand,
    decimal InOpenDrawers,
    decimal MpesaReceived,
    decimal MpesaBalance,
    decimal Bank,
    decimal OwedToSuppliers);

public sealed record CashBookRow(
    Guid EntryId,
    DateTimeOffset At,
    string Text,
    string Account,
    decimal? In,
    decimal? Out,
    bool Late,
    bool Reversed,
    bool Reversal,
    Guid? MoneyDocumentId,
    int Entries);
