/*
 * Exposes the EF Core context to the use cases as one unit of work: one DbSet per entity, grouped
 * by domain area, plus the change tracker's Entry, the Database facade and SaveChangesAsync.
 * Helpers such as the audit log and ledger posting only stage rows on this context, so nothing
 * reaches the database until the calling use case saves. PrintMySales saves once, as its last
 * step. Live events are meant to follow that save, as MenuAccess.Changed follows MenuAccess.Save.
 */
using Jalnovo.Domain.Audit;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Devices;
using Jalnovo.Domain.Ledger;
using Jalnovo.Domain.Menu;
using Jalnovo.Domain.Money;
using Jalnovo.Domain.People;
using Jalnovo.Domain.Platform;
using Jalnovo.Domain.Printing;
using Jalnovo.Domain.Service;
using Jalnovo.Domain.Settings;
using Jalnovo.Domain.Setup;
using Jalnovo.Domain.Stock;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Jalnovo.Application.Abstractions;

/// <summary>The unit of work over the whole model: the EF context, as the use cases see it.
/// <see cref="TrainingMode"/> is this scope's: a training terminal sees and writes training rows only.</summary>
public interface IJalnovoDb
{
    DbSet<User> Users { get; }
    DbSet<Role> Roles { get; }
    DbSet<RolePermission> RolePermissions { get; }
    DbSet<UserSession> UserSessions { get; }
    /// <summary>
    /// The failed PIN attempts, kept with the people and session rows they relate to.
    /// </summary>
    DbSet<PinFailure> PinFailures { get; }
    DbSet<ApprovalGrant> ApprovalGrants { get; }

    DbSet<Terminal> Terminals { get; }
    DbSet<TerminalPairing> TerminalPairings { get; }
    DbSet<Printer> Printers { get; }
    DbSet<PrintJob> PrintJobs { get; }

    DbSet<BusinessSettings> BusinessSettings { get; }
    DbSet<Licence> Licences { get; }
    DbSet<SetupState> SetupStates { get; }
    DbSet<SetupProgress> SetupProgress { get; }
    DbSet<AuditEntry> AuditEntries { get; }
    DbSet<StoredFile> StoredFiles { get; }

    DbSet<WorkPeriod> WorkPeriods { get; }
    DbSet<Area> Areas { get; }
    DbSet<DiningTable> Tables { get; }
    DbSet<Ticket> Tickets { get; }
    DbSet<OrderLine> OrderLines { get; }
    DbSet<Payment> Payments { get; }
    DbSet<ApprovalRequest> ApprovalRequests { get; }
    DbSet<VoidLog> VoidLogs { get; }
    DbSet<GiftLog> GiftLogs { get; }
    DbSet<DiscountLog> DiscountLogs { get; }

    DbSet<CashierShift> CashierShifts { get; }
    DbSet<DrawerMovement> DrawerMovements { get; }
    DbSet<ExpenseCategory> ExpenseCategories { get; }

    DbSet<Category> Categories { get; }
    DbSet<MenuItem> MenuItems { get; }
    DbSet<MenuItemPrice> MenuItemPrices { get; }
    DbSet<PriceList> PriceLists { get; }
    DbSet<ModifierGroup> ModifierGroups { get; }
    DbSet<ModifierOption> ModifierOptions { get; }
    DbSet<ModifierGroupAssignment> ModifierGroupAssignments { get; }
    DbSet<PriceChangeLog> PriceChangeLogs { get; }

    DbSet<LedgerAccount> LedgerAccounts { get; }
    DbSet<JournalEntry> JournalEntries { get; }
    DbSet<JournalLine> JournalLines { get; }
    DbSet<MoneyDocument> MoneyDocuments { get; }

    DbSet<StockItem> StockItems { get; }
    DbSet<StockLocation> StockLocations { get; }
    DbSet<StockLevel> StockLevels { get; }
    DbSet<StockMovement> StockMovements { get; }
    DbSet<RecipeLine> RecipeLines { get; }
    DbSet<Supplier> Suppliers { get; }
    DbSet<Delivery> Deliveries { get; }
    DbSet<DeliveryLine> DeliveryLines { get; }
    DbSet<StockCount> StockCounts { get; }
    DbSet<StockCountLine> StockCountLines { get; }
    DbSet<StockTransfer> StockTransfers { get; }
    DbSet<WasteRecord> WasteRecords { get; }

    /// <summary>Whether this scope works on training data.</summary>
    bool TrainingMode { get; }

    /// <summary>
    /// Database-level work that the DbSets don't cover, such as explicit transactions and the
    /// connection.
    /// </summary>
    DatabaseFacade Database { get; }
    /// <summary>
    /// Lets a use case reach tracked values, such as a property's original value, before it saves;
    /// MenuAccess.CheckVersion does this with the same call on a DbContext.
    /// </summary>
    EntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class;
    /// <summary>
    /// Writes every staged change in one call and returns the number of rows written. A concurrency
    /// clash surfaces here as DbUpdateConcurrencyException, which MenuAccess.Save turns into a
    /// "stale" ConflictException.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
