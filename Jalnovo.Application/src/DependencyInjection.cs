/*
 * Registers the application layer's services in a dependency-injection container and hands the
 * same collection back so calls can be chained. Most services are scoped, so each scope gets its
 * own instance. The clock, the setup and maintenance gates, the login throttle, the pairing guard,
 * terminal presence and the table-map version are singletons, so whatever they hold is shared by
 * every scope in the process. The report types are registered together under IReport so they can
 * be resolved as one set, and the licence and development-host options are only added if the host
 * has not already registered its own.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Jalnovo.Application.Approvals;
using Jalnovo.Application.Auth;
using Jalnovo.Application.Auditing;
using Jalnovo.Application.Cash;
using Jalnovo.Application.Day;
using Jalnovo.Application.Menu;
using Jalnovo.Application.Money;
using Jalnovo.Application.Printers;
using Jalnovo.Application.Printing;
using Jalnovo.Application.Reports;
using Jalnovo.Application.Roles;
using Jalnovo.Application.Security;
using Jalnovo.Application.Settings;
using Jalnovo.Application.Settling;
using Jalnovo.Application.Staff;
using Jalnovo.Application.Stock;
using Jalnovo.Application.Terminals;
using Jalnovo.Application.Tickets;
using Jalnovo.Application.Setup;
using Jalnovo.Application.Tables;
using Jalnovo.Application.Backups;
using Jalnovo.Application.Updates;
using Jalnovo.Application.Common;
using Jalnovo.Application.Support;

namespace Jalnovo.Application;

public static class DependencyInjection
{
    /// <summary>
    /// Call this once per container. Each AddScoped and AddSingleton here appends a new
    /// registration rather than replacing one, so a second call would register every service twice.
    /// Each IReport would then appear twice when the reports are resolved as a set. Only the two
    /// TryAddSingleton lines would be unaffected.
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // The system clock is registered as the TimeProvider instance, so services that take a
        // TimeProvider read real time. A TimeProvider registered after this call is the one
        // resolved for a single instance, because the container uses the last registration of a
        // service type.
        services.AddSingleton(TimeProvider.System);
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IAuditLog, AuditLog>();
        services.AddScoped<PrintQueue>();
        services.AddScoped<ReportService>();

        // Setup wizard:
        services.AddSingleton<SetupGate>();
        services.AddScoped<SetupFlow>();
        services.AddScoped<SetupBusiness>();
        services.AddScoped<SetupPeople>();
        services.AddScoped<LicenceService>();
        services.AddScoped<SetupSummary>();
        services.AddScoped<SambaPosImport>();

        // Stock rooms and stock from the menu:
        services.AddScoped<StockLocations>();
        services.AddScoped<StockFromMenu>();
        // Backups:
        services.AddSingleton<MaintenanceGate>();
        services.AddScoped<BackupAdmin>();
        services.AddScoped<BackupStatus>();
        // Server updates — the register that says what there is to install.
        services.AddScoped<ServerUpdates>();
        services.AddScoped<AdminRecovery>();
        services.AddScoped<Jalnovo.Application.Support.Diagnostics>();
        services.AddScoped<ConsistencyCheck>();
        services.AddScoped<TrainingAdmin>();

        // Terminal updates:
        services.AddScoped<TerminalUpdateFeed>();
        // TryAddSingleton only adds this when no LicenceOptions is registered yet. A host that
        // registers its own options before calling AddApplication keeps them, for example with
        // AcceptTestKey set to true. Otherwise the test key is not accepted.
        services.TryAddSingleton(new LicenceOptions(AcceptTestKey: false));

        // Registered the same way as the licence options: the container defaults to IsDevelopment
        // false unless a DevelopmentHost was registered before this call.
        services.TryAddSingleton(new DevelopmentHost(IsDevelopment: false));

        // Reports:
        services.AddScoped<TicketDetailReport>();
        // Each type in this array is registered only under IReport, not under its own type. Asking
        // the container for, say, SalesByUserReport directly therefore fails, while resolving
        // IEnumerable<IReport> yields all fifteen in array order. TicketDetailReport is outside
        // the array, so it is resolved by its own type and is not part of the IReport set.
        foreach (var report in new[]
        {
            typeof(SalesByUserReport), typeof(SalesByItemReport), typeof(PaymentsReport),
            typeof(VoidsReport), typeof(PriceChangesReport), typeof(StockOnHandReport),
            typeof(StockVarianceReport), typeof(PurchasesReport), typeof(SupplierStatementReport),
            typeof(PayablesAgingReport), typeof(DailySummaryReport), typeof(VatReport),
            typeof(TicketsReport), typeof(UsersReport), typeof(AuditReport),
        })
        {
            // The non-generic overload is needed because the implementation type is only known as
            // a runtime Type value from the array.
            services.AddScoped(typeof(IReport), report);
        }

        // Sign-in, sessions, uniform PINs:
        services.AddScoped<PinAuthenticator>();
        // Scoped, so every service in one scope that depends on SessionKeeper shares the same
        // instance, and a new scope starts with a fresh one.
        services.AddScoped<SessionKeeper>();
        services.AddScoped<PinRules>();
        services.AddScoped<StaffAccess>();
        services.AddScoped<MenuAccess>();
        services.AddScoped<BusinessClock>();
        services.AddScoped<TicketPrints>();
        services.AddScoped<TicketActions>();
        services.AddScoped<TicketActionCommands>();

        // Supervisor sign-off for the things a cashier cannot do alone:
        services.AddScoped<ApprovalActions>();
        services.AddScoped<CreateApprovalRequest>();
        services.AddScoped<ApproveRequest>();
        services.AddScoped<RejectRequest>();
        services.AddScoped<CancelRequest>();
        services.AddScoped<ListApprovals>();
        services.AddScoped<Approvers>();
        services.AddScoped<ExpireApprovals>();

        // Paying and settling tickets:
        services.AddScoped<PaymentCommands>();

        // The cashbook:
        services.AddScoped<LedgerBackfill>();
        services.AddScoped<MoneyAccess>();

        // The front-of-house screens — money-out, float top-up, drawer drop.
        services.AddScoped<MoneyActions>();
        services.AddScoped<ExpenseCategories>();
        services.AddScoped<MoneyAttachments>();

        services.AddScoped<CashBook>();
        services.AddScoped<CashBookPrint>();
        services.AddScoped<Accounts>();

        // Stock:
        services.AddScoped<StockBook>();

        services.AddScoped<StockSelling>();

        services.AddScoped<AdminApprovals>();
        services.AddScoped<StockAccess>();
        services.AddScoped<StockCatalog>();
        services.AddScoped<StockItemCommands>();
        services.AddScoped<RecipeCommands>();
        services.AddScoped<SupplierCommands>();
        services.AddScoped<DeliveryCommands>();
        services.AddScoped<WasteAndTransferCommands>();
        services.AddScoped<AwaitingApproval>();
        services.AddScoped<StockCountCommands>();
        services.AddScoped<SettleTicket>();
        services.AddScoped<CloseVoidedTicket>();
        services.AddScoped<BroughtByChoices>();
        services.AddScoped<GetSettledTickets>();
        services.AddScoped<ReprintReceipt>();

        // Closing the working day:
        services.AddScoped<CloseWorkPeriod>();
        services.AddScoped<GetDayStatus>();
        services.AddScoped<DaySummaries>();
        services.AddScoped<EndSessionsAfterDayClose>();

        // Cash machines: opening, takings, counts:
        services.AddScoped<ShiftReader>();
        services.AddScoped<CashPrints>();
        services.AddScoped<OpenShift>();
        services.AddScoped<ShiftQueries>();
        services.AddScoped<CountShift>();
        services.AddScoped<CloseShift>();
        services.AddScoped<DrawerMovements>();
        services.AddScoped<GetMySales>();
        services.AddScoped<PrintMySales>();
        services.AddScoped<CloseEmptyTicket>();
        services.AddScoped<PinLogin>();
        services.AddScoped<Logout>();
        services.AddScoped<ChangePin>();
        services.AddScoped<GetMaxPinLength>();
        services.AddScoped<OpenDay>();

        // Staff's own screens:
        services.AddScoped<ListStaff>();
        services.AddScoped<GetStaffMember>();
        services.AddScoped<CreateStaff>();
        services.AddScoped<UpdateStaff>();
        services.AddScoped<ResetStaffPin>();
        services.AddScoped<DeactivateStaff>();
        services.AddScoped<ReactivateStaff>();

        // The menu, its choices, and what things used to cost:
        services.AddScoped<GetAdminMenu>();
        services.AddScoped<GetPriceLog>();
        services.AddScoped<GetPosMenu>();
        services.AddScoped<SaveCategory>();
        services.AddScoped<ReorderCategories>();
        services.AddScoped<DeactivateCategory>();
        services.AddScoped<SaveItem>();
        services.AddScoped<ItemImages>();
        services.AddScoped<SetItemPrices>();
        services.AddScoped<SaveGroup>();
        services.AddScoped<SetOptionPrices>();
        services.AddScoped<SavePriceList>();
        services.AddScoped<MakeDefaultPriceList>();
        services.AddScoped<ExportMenu>();
        services.AddScoped<MenuImport>();
        services.AddScoped<SetTerminalPriceList>();
        services.AddScoped<ListTerminals>();

        // Roles and what each of them may do:
        services.AddScoped<PermissionGrid>();
        services.AddScoped<GetPermissions>();
        services.AddScoped<SavePermissions>();
        services.AddScoped<RoleCommands>();
        services.AddScoped<PermissionsHistory>();

        // Supervisor approvals and registering terminals:
        services.AddScoped<AdminLogin>();
        // A singleton, so one LoginThrottle instance serves every scope for the life of the
        // process, and anything it keeps is shared across all sign-in attempts. A singleton must
        // not take a scoped service in its constructor. With scope validation on, the container
        // throws when building it, and without it the scoped instance would be held for the whole
        // process.
        services.AddSingleton<LoginThrottle>();
        services.AddScoped<KioskExit>();
        services.AddScoped<MoveTerminals>();
        services.AddScoped<IssueApproval>();
        services.AddScoped<StartPairing>();
        services.AddScoped<PairTerminal>();
        // Also a singleton: one PairingGuard is shared by all the scoped pairing services such as
        // StartPairing and PairTerminal.
        services.AddSingleton<PairingGuard>();
        // One TerminalPresence instance for the process, so every scope reads and writes the same
        // object.
        services.AddSingleton<TerminalPresence>();
        services.AddScoped<TerminalAdmin>();
        services.AddScoped<UpdateTerminal>();
        services.AddScoped<RevokeTerminal>();
        services.AddScoped<PrinterAdmin>();
        services.AddScoped<ListPrinters>();
        services.AddScoped<SavePrinter>();
        services.AddScoped<CheckPrinter>();
        services.AddScoped<ListPrinterJobs>();
        services.AddScoped<PrintJobActions>();
        services.AddScoped<ClaimPairing>();
        services.AddScoped<GetDeviceInfo>();

        // Brand and receipt settings:
        services.AddScoped<GetBrand>();
        services.AddScoped<GetSettings>();
        services.AddScoped<UpdateSettings>();
        services.AddScoped<SettingsHistory>();
        services.AddScoped<LogoCommands>();
        services.AddScoped<LogoPrintPreview>();
        services.AddScoped<ReceiptPreview>();

        // Printer test prints:
        services.AddScoped<TestPrint>();

        // The table map, its orders, and their lifecycle:
        services.AddSingleton<TableMapVersion>();
        services.AddScoped<TicketEvents>();
        services.AddScoped<TicketLocks>();
        services.AddScoped<GetTableMap>();
        services.AddScoped<GetTakeawayTickets>();
        services.AddScoped<GetTicket>();
        services.AddScoped<LockTicket>();
        services.AddScoped<UnlockTicket>();
        services.AddScoped<ReleaseTicketLocks>();
        services.AddScoped<StartTicket>();
        services.AddScoped<MoveTicket>();
        services.AddScoped<MergeTickets>();
        services.AddScoped<MenuPricing>();
        services.AddScoped<TicketEditing>();
        services.AddScoped<TicketAccess>();
        services.AddScoped<AddLine>();
        services.AddScoped<ChangeLine>();
        services.AddScoped<UpdateTicket>();
        services.AddScoped<PrintTicket>();
        services.AddScoped<RetryTicketPrint>();

        // Table layout and table numbers:
        services.AddScoped<TableAdmin>();
        services.AddScoped<GetTablesAdmin>();
        services.AddScoped<SaveArea>();
        services.AddScoped<SaveTable>();
        services.AddScoped<QuickAddTables>();
        services.AddScoped<DeleteTableOrArea>();

        // The same collection that was passed in is returned, so the caller can continue chaining
        // registrations on it.
        return services;
    }
}
