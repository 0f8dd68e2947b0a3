/*
 * Builds the EF Core model that the Postgres and SQL Server contexts share, and adjusts tracked
 * entries before each save. Conventions set default column sizes. OnModelCreating then adds
 * per-entity lengths, relationships and indexes. Filtered indexes carry raw SQL written in the
 * active provider's quoting. A final reflection pass over every Entity type turns off key
 * generation, marks row versions as concurrency tokens and attaches the training query filter.
 * Both SaveChanges overloads run Stamp before the base save, so training flags and version bumps
 * land in the same statements as the caller's changes.
 */
using System.Text.Json;
using Jalnovo.Application.Abstractions;
using Jalnovo.Application.Common;
using Jalnovo.Domain.Audit;
using Jalnovo.Domain.Cash;
using Jalnovo.Domain.Common;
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
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Jalnovo.Infrastructure.Persistence;

/// <summary>
/// The model shared by both providers. Keys are the UUIDv7 ids the entities assign themselves; enums are
/// stored as their names; a VersionedEntity's RowVersion is the concurrency token, bumped on each save that
/// modifies the row. Training rows are stamped and filtered by <see cref="TrainingMode"/>.
/// </summary>
public abstract class JalnovoDbContext(DbContextOptions options) : DbContext(options), IJalnovoDb
{
    /// <summary>This scope's training flag: the host sets it from the current terminal's Terminal.TrainingMode.
    /// New training data is stamped with it, and queries see only rows of the same kind.</summary>
    public bool TrainingMode { get; set; }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() when read. EF Core also finds the entity types listed
    /// here through these properties when it builds the model, and names their tables after the
    /// property names.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UserSession> UserSessions => Set<UserSession>();
    public DbSet<PinFailure> PinFailures => Set<PinFailure>();
    public DbSet<ApprovalGrant> ApprovalGrants => Set<ApprovalGrant>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<TerminalPairing> TerminalPairings => Set<TerminalPairing>();
    public DbSet<Printer> Printers => Set<Printer>();
    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();
    public DbSet<BusinessSettings> BusinessSettings => Set<BusinessSettings>();
    public DbSet<Licence> Licences => Set<Licence>();
    public DbSet<SetupState> SetupStates => Set<SetupState>();
    public DbSet<SetupProgress> SetupProgress => Set<SetupProgress>();
    public DbSet<AuditEntry> AuditEntries => Set<AuditEntry>();
    public DbSet<StoredFile> StoredFiles => Set<StoredFile>();
    public DbSet<IdempotencyRecord> IdempotencyRecords => Set<IdempotencyRecord>();
    public DbSet<WorkPeriod> WorkPeriods => Set<WorkPeriod>();
    public DbSet<Area> Areas => Set<Area>();
    public DbSet<DiningTable> Tables => Set<DiningTable>();
    public DbSet<Ticket> Tickets => Set<Ticket>();
    public DbSet<OrderLine> OrderLines => Set<OrderLine>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<ApprovalRequest> ApprovalRequests => Set<ApprovalRequest>();
    public DbSet<VoidLog> VoidLogs => Set<VoidLog>();
    public DbSet<GiftLog> GiftLogs => Set<GiftLog>();
    public DbSet<DiscountLog> DiscountLogs => Set<DiscountLog>();
    public DbSet<CashierShift> CashierShifts => Set<CashierShift>();
    public DbSet<DrawerMovement> DrawerMovements => Set<DrawerMovement>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<MenuItem> MenuItems => Set<MenuItem>();
    public DbSet<MenuItemPrice> MenuItemPrices => Set<MenuItemPrice>();
    public DbSet<PriceList> PriceLists => Set<PriceList>();
    public DbSet<ModifierGroup> ModifierGroups => Set<ModifierGroup>();
    public DbSet<ModifierOption> ModifierOptions => Set<ModifierOption>();
    public DbSet<ModifierGroupAssignment> ModifierGroupAssignments => Set<ModifierGroupAssignment>();
    public DbSet<PriceChangeLog> PriceChangeLogs => Set<PriceChangeLog>();
    public DbSet<LedgerAccount> LedgerAccounts => Set<LedgerAccount>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();
    public DbSet<MoneyDocument> MoneyDocuments => Set<MoneyDocument>();
    public DbSet<StockItem> StockItems => Set<StockItem>();
    public DbSet<StockLocation> StockLocations => Set<StockLocation>();
    public DbSet<StockLevel> StockLevels => Set<StockLevel>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<RecipeLine> RecipeLines => Set<RecipeLine>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<Delivery> Deliveries => Set<Delivery>();
    public DbSet<DeliveryLine> DeliveryLines => Set<DeliveryLine>();
    public DbSet<StockCount> StockCounts => Set<StockCount>();
    public DbSet<StockCountLine> StockCountLines => Set<StockCountLine>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<WasteRecord> WasteRecords => Set<WasteRecord>();

    protected override void ConfigureConventions(ModelConfigurationBuilder c)
    {
        // Every enum property is stored as its member name by default, so each name must fit in 40
        // characters. The filtered indexes below that compare Status with a quoted name depend on
        // this conversion.
        c.Properties<Enum>().HaveConversion<string>().HaveMaxLength(40);
        // A HasMaxLength on a single property below overrides this 200 default for that column
        // only.
        c.Properties<string>().HaveMaxLength(200);   // free text and JSON columns are made Unbounded below
        // Precision 18, scale 4 leaves 14 digits before the point and 4 after, for example
        // 12345678901234.5678.
        c.Properties<decimal>().HavePrecision(18, 4);
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // The SQL Server provider's name contains "SqlServer". Any other provider, such as Npgsql,
        // takes the Postgres quoting. EF Core caches the model per context type, so each sealed
        // subclass builds and keeps its own model with its own quoting.
        var sqlServer = Database.ProviderName?.Contains("SqlServer", StringComparison.Ordinal) == true;
        // Quotes an identifier for raw filter SQL: Col("PinLookup") gives [PinLookup] on SQL
        // Server and "PinLookup" on Postgres.
        string Col(string name) => sqlServer ? $"[{name}]" : $"\"{name}\"";
        // A SQL Server bit column must be compared with 1, while a Postgres boolean column can
        // stand alone as a predicate. IsTrue("Active") gives [Active] = 1 or "Active".
        string IsTrue(string name) => sqlServer ? $"[{name}] = 1" : $"\"{name}\"";

        // The first ticket number drawn is 1001. ReceiptNumbers keeps the provider's default
        // start.
        b.HasSequence<long>("TicketNumbers").StartsAt(1001);
        b.HasSequence<long>("ReceiptNumbers");

        b.Entity<User>(e =>
        {
            // A PIN lookup must be unique only among active users that have a non-empty one.
            // Inactive users and users without a PIN never collide, but two active users with the
            // same lookup make the insert or update fail.
            e.HasIndex(x => x.PinLookup).IsUnique()
                .HasFilter($"{IsTrue("Active")} AND {Col("PinLookup")} IS NOT NULL AND {Col("PinLookup")} <> ''");
            e.HasIndex(x => x.ExternalRef);
        });
        b.Entity<Terminal>(e =>
        {
            // Terminal points at Printer twice, so each foreign key is named explicitly.
            // WithMany() with no argument gives Printer no collection back.
            e.HasOne(x => x.DispensePrinter).WithMany().HasForeignKey(x => x.DispensePrinterId);
            e.HasOne(x => x.ReceiptPrinter).WithMany().HasForeignKey(x => x.ReceiptPrinterId);
            // A relationship with no navigation: SellsFromLocationId must match an existing
            // StockLocation row.
            e.HasOne<StockLocation>().WithMany().HasForeignKey(x => x.SellsFromLocationId);
            e.Property(x => x.LocalPrintersJson).Unbounded();
        });
        b.Entity<Printer>(e =>
        {
            e.HasOne(x => x.OwningTerminal).WithMany().HasForeignKey(x => x.OwningTerminalId);
            e.Property(x => x.DispenseTemplate).Unbounded();
            e.Property(x => x.LastError).Unbounded();
        });
        b.Entity<PrintJob>(e =>
        {
            e.Property(x => x.TextPreview).Unbounded();
            e.Property(x => x.LastError).Unbounded();
        });
        b.Entity<BusinessSettings>(e =>
        {
            e.Property(x => x.ReceiptFooter).HasMaxLength(300);
            e.Property(x => x.OtherJson).Unbounded();
        });
        b.Entity<Licence>().Property(x => x.Key).HasMaxLength(1000);
        b.Entity<SetupProgress>().Property(x => x.Summary).HasMaxLength(500);
        b.Entity<AuditEntry>(e =>
        {
            e.Property(x => x.OldValueJson).Unbounded();
            e.Property(x => x.NewValueJson).Unbounded();
        });
        b.Entity<IdempotencyRecord>().Property(x => x.ResponseBody).Unbounded();

        // The filter covers only open rows. That allows at most one open work period with
        // IsTraining false and one with IsTraining true, while closed periods may repeat freely.
        b.Entity<WorkPeriod>().HasIndex(x => new { x.IsOpen, x.IsTraining }).IsUnique().HasFilter(IsTrue("IsOpen"));
        b.Entity<Area>().Property(x => x.Name).HasMaxLength(Area.MaxNameLength);
        b.Entity<DiningTable>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(DiningTable.MaxNameLength);
            e.HasIndex(x => x.ExternalRef);
        });
        b.Entity<Ticket>(e =>
        {
            e.Property(x => x.CustomerName).HasMaxLength(Ticket.MaxCustomerNameLength);
            e.Property(x => x.Note).HasMaxLength(Ticket.MaxNoteLength);
            // DiscountableLines is left out of the mapping and has no column.
            e.Ignore(x => x.DiscountableLines);
        });
        b.Entity<OrderLine>(e =>
        {
            e.HasOne<Printer>().WithMany().HasForeignKey(x => x.DispensePrinterId);
            e.Property(x => x.Options).Unbounded();
            e.Property(x => x.OptionIds).Unbounded();
        });
        b.Entity<Payment>(e =>
        {
            e.Property(x => x.MpesaCode).HasMaxLength(Payment.MpesaCodeLength);
            e.Property(x => x.CardReference).HasMaxLength(Payment.MaxReferenceLength);
            // SQL Server treats NULLs as equal in a unique index, so without the filter only one
            // payment could lack an M-Pesa code. With it, any number may be null while each
            // present code stays unique.
            e.HasIndex(x => x.MpesaCode).IsUnique().HasFilter($"{Col("MpesaCode")} IS NOT NULL");
            e.HasIndex(x => x.ShiftId);
        });
        b.Entity<ApprovalRequest>().Property(x => x.PayloadJson).Unbounded();

        // The enum interpolates as its member name, giving for example "Status" = 'Open', which
        // matches the string conversion set in ConfigureConventions.
        var openShift = $"{Col("Status")} = '{ShiftStatus.Open}'";
        b.Entity<CashierShift>(e =>
        {
            e.Property(x => x.Note).HasMaxLength(CashierShift.MaxNoteLength);
            e.Property(x => x.FloatCountsJson).Unbounded();
            e.Property(x => x.CountJson).Unbounded();
            // At most one open shift per cashier, and one per terminal, for each of live and
            // training. Closed shifts fall outside the filter.
            e.HasIndex(x => new { x.CashierUserId, x.IsTraining }).IsUnique().HasFilter(openShift);
            e.HasIndex(x => new { x.TerminalId, x.IsTraining }).IsUnique().HasFilter(openShift);
        });
        b.Entity<ExpenseCategory>().Property(x => x.Name).HasMaxLength(ExpenseCategory.MaxNameLength);

        b.Entity<MenuItem>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(MenuItem.MaxNameLength);
            e.Property(x => x.ShortName).HasMaxLength(MenuItem.MaxShortNameLength);
            e.HasIndex(x => x.ExternalRef);
        });
        b.Entity<PriceList>().HasIndex(x => x.ExternalRef);
        b.Entity<ModifierGroup>(e =>
        {
            // Options belong to their group through GroupId, with no navigation back from the
            // option.
            e.HasMany(x => x.Options).WithOne().HasForeignKey(x => x.GroupId);
            e.HasIndex(x => x.ExternalRef);
        });
        b.Entity<PriceChangeLog>().HasIndex(x => x.TicketId);

        b.Entity<JournalEntry>().HasIndex(x => x.BusinessDate);
        b.Entity<MoneyDocument>(e =>
        {
            e.Property(x => x.Payee).HasMaxLength(MoneyDocument.MaxTextLength);
            e.Property(x => x.Reference).HasMaxLength(MoneyDocument.MaxTextLength);
            e.Property(x => x.Note).HasMaxLength(MoneyDocument.MaxNoteLength);
            e.Property(x => x.RejectNote).HasMaxLength(MoneyDocument.MaxNoteLength);
            e.Property(x => x.ReversalReason).HasMaxLength(MoneyDocument.MaxNoteLength);
            // OpeningLines becomes one JSON text column through AsJson.
            AsJson(e.Property(x => x.OpeningLines));
        });

        b.Entity<StockItem>(e =>
        {
            e.Property(x => x.Name).HasMaxLength(80);
            e.Property(x => x.Category).HasConversion<int>().Unbounded();   // lists sort by it: stored as its number, in the enum's order
            AsJson(e.Property(x => x.Packs));
        });
        b.Entity<StockLocation>().Property(x => x.Name).HasMaxLength(60);
        b.Entity<Delivery>(e =>
        {
            e.Property(x => x.InvoiceNumber).HasMaxLength(40);
            e.Property(x => x.PaymentReference).HasMaxLength(60);
            e.Property(x => x.RejectNote).HasMaxLength(300);
            e.Property(x => x.ReversalReason).HasMaxLength(300);
            // An invoice number is unique per supplier except among rejected deliveries. A
            // rejected delivery therefore does not block re-entering the same supplier and invoice
            // number.
            e.HasIndex(x => new { x.SupplierId, x.InvoiceNumber }).IsUnique()
                .HasFilter($"{Col("Status")} <> '{StockDocumentStatus.Rejected}'");
        });
        b.Entity<StockCount>(e =>
        {
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.CountId);
            e.Property(x => x.RejectNote).HasMaxLength(300);
        });
        // Each count line's Entered value is held as JSON text.
        b.Entity<StockCountLine>(e => AsJson(e.Property(x => x.Entered)));
        b.Entity<StockTransfer>(e =>
        {
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.TransferId);
            e.Property(x => x.RejectNote).Unbounded();
        });
        b.Entity<WasteRecord>().Property(x => x.RejectNote).Unbounded();
        // StockTransferLine has no DbSet, so its table would otherwise take the class name. This
        // gives it the plural name the others get from their DbSet properties.
        b.Entity<StockTransferLine>().ToTable("StockTransferLines");

        // Strings these classes leave null (no initializer, no annotation) are optional columns.
        b.Entity<DiningTable>().Property(x => x.ExternalRef).IsRequired(false);
        b.Entity<Ticket>().Property(x => x.CustomerName).IsRequired(false);
        b.Entity<Ticket>().Property(x => x.DiscountReason).IsRequired(false);
        b.Entity<OrderLine>().Property(x => x.Options).IsRequired(false);
        b.Entity<OrderLine>().Property(x => x.Note).IsRequired(false);
        b.Entity<OrderLine>().Property(x => x.VoidReason).IsRequired(false);
        b.Entity<Payment>().Property(x => x.MpesaCode).IsRequired(false);
        b.Entity<Payment>().Property(x => x.CardReference).IsRequired(false);
        b.Entity<ApprovalRequest>().Property(x => x.Reason).IsRequired(false);
        b.Entity<ApprovalRequest>().Property(x => x.DecisionNote).IsRequired(false);
        b.Entity<GiftLog>().Property(x => x.Note).IsRequired(false);
        b.Entity<VoidLog>().Property(x => x.Note).IsRequired(false);
        b.Entity<Licence>().Property(x => x.LicenceId).IsRequired(false);

        // The type list is copied first because the loop body configures the same model it reads
        // from. The pass runs after all explicit configuration, so it also reaches types that were
        // added only through b.Entity, such as StockTransferLine.
        foreach (var type in b.Model.GetEntityTypes().Select(t => t.ClrType).Where(typeof(Entity).IsAssignableFrom).ToList())
        {
            // EF inserts the id the entity already holds instead of expecting the database or EF
            // to generate one.
            b.Entity(type).Property(nameof(Entity.Id)).ValueGeneratedNever();
            if (typeof(VersionedEntity).IsAssignableFrom(type))
                b.Entity(type).Property(nameof(VersionedEntity.RowVersion)).IsConcurrencyToken();
            if (typeof(ITrainingData).IsAssignableFrom(type))
                typeof(JalnovoDbContext).GetMethod(nameof(TrainingFilter), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .MakeGenericMethod(type).Invoke(this, [b]);
        }
    }

    // The filter reads this context's TrainingMode at query time, not at model building.
    private void TrainingFilter<T>(ModelBuilder b) where T : class, ITrainingData =>
        b.Entity<T>().HasQueryFilter(x => x.IsTraining == TrainingMode);

    /// <summary>
    /// Stores a value as JSON text using the shared Json.Options. The comparer checks equality by
    /// serialized text, so changes made inside the object (such as an edited list) are detected.
    /// Its snapshot is a deep copy made by a serialize–deserialize round trip, so later edits to
    /// the tracked object do not also alter the snapshot.
    /// </summary>
    private static void AsJson<T>(PropertyBuilder<T> p) where T : class =>
        p.HasConversion(
            v => JsonSerializer.Serialize(v, Json.Options),
            s => JsonSerializer.Deserialize<T>(s, Json.Options)!,
            new ValueComparer<T>(
                (x, y) => JsonSerializer.Serialize(x, Json.Options) == JsonSerializer.Serialize(y, Json.Options),
                v => JsonSerializer.Serialize(v, Json.Options).GetHashCode(),
                v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, Json.Options), Json.Options)!))
         .Unbounded();

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // Stamp runs before the base save so the flags and versions it sets are part of the
        // generated SQL. The parameterless SaveChanges overloads route through these two
        // overrides.
        Stamp();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        Stamp();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    // New training data takes this scope's mode; a modified versioned row goes up one version, and the
    // version it was read at (or the one a caller put in OriginalValue) is what the UPDATE compares.
    private void Stamp()
    {
        // Property changes made since the last detection would still show as Unchanged, so the
        // versioned row would be saved without a bump.
        ChangeTracker.DetectChanges();
        foreach (var entry in ChangeTracker.Entries())
        {
            // An added training row takes the scope's mode whatever IsTraining the caller set.
            if (entry is { State: EntityState.Added, Entity: ITrainingData training })
                training.IsTraining = TrainingMode;
            else if (entry is { State: EntityState.Modified, Entity: VersionedEntity })
            {
                var version = entry.Property(nameof(VersionedEntity.RowVersion));
                // Example: a row read at version 4 is saved with RowVersion 5, and its UPDATE
                // matches only where RowVersion is 4. If another save already moved it to 5, no
                // row matches and the concurrency check fails. Added rows keep the version they
                // were created with, and deleted rows are compared but not bumped.
                version.CurrentValue = (long)version.OriginalValue! + 1;
            }
        }
    }
}

/// <summary>
/// Each provider gets its own typed options, and with them its own cached model and migrations.
/// </summary>
public sealed class PostgresJalnovoDbContext(DbContextOptions<PostgresJalnovoDbContext> options) : JalnovoDbContext(options);

public sealed class SqlServerJalnovoDbContext(DbContextOptions<SqlServerJalnovoDbContext> options) : JalnovoDbContext(options);
