/*
 * Up builds the full SQL Server schema: every table with its primary key, the foreign keys with
 * their delete rules, and the indexes. Down removes all of it again. Up creates each table before
 * any table whose foreign key names it, and Down drops each table only after the tables that
 * reference it are gone. Printers and Terminals reference each other, so the key from Printers to
 * Terminals is added only after both tables exist, and it is the first thing Down removes. The
 * column types, lengths, nullability and the filtered unique index on Users are limits that every
 * row written by the rest of the program must meet.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Jalnovo.Infrastructure.Migrations.SqlServer
{
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The tables from here through UserSessions declare no foreign keys, so their order
            // among themselves does not matter. They only need to come before the tables that
            // reference them. ApprovalGrants keeps a token hash, a permission key, the approving
            // user, and creation and expiry times. UsedAt and UsedByUserId are nullable. The user
            // and terminal columns are plain Guids with no foreign key, so the database accepts
            // any value in them.
            migrationBuilder.CreateTable(
                name: "ApprovalGrants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TokenHash = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    PermissionKey = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    UsedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    UsedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // No default value or identity is defined for any Id in this migration, so
                    // every insert must supply the Guid itself. A duplicate Id is rejected by this
                    // primary key.
                    table.PrimaryKey("PK_ApprovalGrants", x => x.Id);
                });

            // OldValueJson and NewValueJson are nvarchar(max), so no length limit applies to them.
            // Action, EntityType and EntityId are capped at 200 characters, and SQL Server rejects
            // a longer value. EntityId is a string, so keys of any type can be recorded as text.
            migrationBuilder.CreateTable(
                name: "AuditEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Action = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    EntityType = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    EntityId = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    OldValueJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NewValueJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ApprovedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditEntries", x => x.Id);
                });

            // Most settings are text capped at 200 characters. ReceiptFooter allows 300, and
            // Rounding and PrintMode allow 40. VatRate is decimal(18,4): at most 14 digits before
            // the point and 4 after, so 99999999999999.9999 is the largest value. LogoFileId and
            // LogoWebFileId hold StoredFiles Ids by value only, with no foreign key. RowVersion
            // here and in the other tables is a plain bigint, not SQL Server's rowversion type, so
            // the database never changes it on update.
            migrationBuilder.CreateTable(
                name: "BusinessSettings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Address = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Currency = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    TimeZone = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    ReceiptFooter = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: false),
                    VatRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Rounding = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    PrintMode = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    LogoFileId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    LogoWebFileId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    OtherJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BusinessSettings", x => x.Id);
                });

            // ItemsPerPage is nullable, so a category may leave it unset. Nothing here makes Name
            // or SortOrder unique, so two categories may share a sort position.
            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    ItemsPerPage = table.Column<int>(type: "int", nullable: true),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // Categories must exist before MenuItems, because
                    // FK_MenuItems_Categories_CategoryId names this key.
                    table.PrimaryKey("PK_Categories", x => x.Id);
                });

            // Each row pairs a Key, Caller and Endpoint with a RequestHash, and keeps the saved
            // response's status, content type and body. Completed and Ran are separate non-null
            // flags. ResponseStatus is non-null, so a row needs a status value even before a
            // response is stored. ResponseBody is nvarchar(max), so the saved body is held as
            // text.
            migrationBuilder.CreateTable(
                name: "IdempotencyRecords",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Key = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Caller = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Endpoint = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    RequestHash = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Completed = table.Column<bool>(type: "bit", nullable: false),
                    Ran = table.Column<bool>(type: "bit", nullable: false),
                    ResponseStatus = table.Column<int>(type: "int", nullable: false),
                    ResponseContentType = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ResponseBody = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    // Key, Caller and Endpoint are plain columns here, with no index and no unique
                    // constraint.
                    table.PrimaryKey("PK_IdempotencyRecords", x => x.Id);
                });

            // An entry has a required Memo and SourceType, an optional SourceId string, and its
            // own Date apart from CreatedAt. CreatedByUserId and WorkPeriodId are nullable Guids
            // with no foreign key. The amounts live in JournalLines, which point back here through
            // JournalEntryId.
            migrationBuilder.CreateTable(
                name: "JournalEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Date = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    Memo = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    SourceType = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    SourceId = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    WorkPeriodId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    // This key is the principal for FK_JournalLines_JournalEntries_JournalEntryId,
                    // so JournalEntries must exist before JournalLines is created.
                    table.PrimaryKey("PK_JournalEntries", x => x.Id);
                });

            // Type is limited to 40 characters. Code and Name have no unique index, so two
            // accounts may share a code. JournalLines.AccountId references this table.
            migrationBuilder.CreateTable(
                name: "LedgerAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Type = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting an account cascades through
                    // FK_JournalLines_LedgerAccounts_AccountId. That removes every line posted to
                    // it, including lines of entries that remain.
                    table.PrimaryKey("PK_LedgerAccounts", x => x.Id);
                });

            // Key allows up to 500 characters, the longest bounded string column in the schema.
            // TerminalLimit is a required int. ExpiresAt and LastCheckedAt may be null.
            migrationBuilder.CreateTable(
                name: "Licences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Key = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    BusinessName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    TerminalLimit = table.Column<int>(type: "int", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    LastCheckedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Licences", x => x.Id);
                });

            // A row links a GroupId to a CategoryId, a MenuItemId, or both. None of the three
            // Guids has a foreign key, and no check constraint requires exactly one target. The
            // database therefore stores a row with both or neither set, and it keeps the rows when
            // the group, category or item is deleted.
            migrationBuilder.CreateTable(
                name: "ModifierGroupAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GroupId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    MenuItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ModifierGroupAssignments", x => x.Id);
                });

            // MinSelect and MaxSelect are plain ints with no check constraint. The database would
            // store Min 3 with Max 1 exactly as given.
            migrationBuilder.CreateTable(
                name: "ModifierGroups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    MinSelect = table.Column<int>(type: "int", nullable: false),
                    MaxSelect = table.Column<int>(type: "int", nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a group cascades to its ModifierOptions. ModifierGroupAssignments
                    // rows naming it are untouched, because that table has no foreign key.
                    table.PrimaryKey("PK_ModifierGroups", x => x.Id);
                });

            // A row holds only a terminal and a time, so failures can be counted per terminal, for
            // example the rows with At inside the last minutes. TerminalId is required but has no
            // foreign key.
            migrationBuilder.CreateTable(
                name: "PinFailures",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    At = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PinFailures", x => x.Id);
                });

            // MenuItemId, PriceListId and ModifierOptionId are all nullable Guids without foreign
            // keys, so a log row outlives whatever it names. OldPrice and NewPrice are nullable
            // decimal(18,4), which lets a change from or to no price be recorded as null.
            // ChangedByUserId, At and Source are required.
            migrationBuilder.CreateTable(
                name: "PriceChangeLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    MenuItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PriceListId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    ModifierOptionId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    OldPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    NewPrice = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    ChangedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ApprovedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    At = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    Source = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PriceChangeLogs", x => x.Id);
                });

            // IsDefault has no filtered unique index, so the database accepts several lists with
            // IsDefault = 1. MenuItemPrices references this table with cascade delete.
            // Terminals.PriceListId has no foreign key to it.
            migrationBuilder.CreateTable(
                name: "PriceLists",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    IsDefault = table.Column<bool>(type: "bit", nullable: false),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PriceLists", x => x.Id);
                });

            // SystemKey is nullable. RolePermissions and Users both reference this key with
            // cascade delete, so deleting a role also deletes every user assigned to it and all
            // its permission rows.
            migrationBuilder.CreateTable(
                name: "Roles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    SystemKey = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    CanUseAdminSite = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            // Only file metadata is kept: name, content type, a bigint Size, and a creation time.
            // The table has no column for the file's bytes. BusinessSettings and MenuItems hold
            // these Ids by value, without foreign keys.
            migrationBuilder.CreateTable(
                name: "StoredFiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Size = table.Column<long>(type: "bigint", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StoredFiles", x => x.Id);
                });

            // Code, SecretHash, CreatedAt and ExpiresAt are required. TerminalId,
            // PendingDeviceToken and ClaimedAt are nullable. TerminalId has no foreign key to
            // Terminals.
            migrationBuilder.CreateTable(
                name: "TerminalPairings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    SecretHash = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PendingDeviceToken = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ClaimedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TerminalPairings", x => x.Id);
                });

            // UserId and TerminalId are required but have no foreign keys, so sessions remain
            // after a user is removed, for instance through a role's cascade. StartedAt,
            // LastSeenAt and ExpiresAt must always be set; EndedAt and EndReason may be null.
            migrationBuilder.CreateTable(
                name: "UserSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UserId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    EndedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    EndReason = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSessions", x => x.Id);
                });

            // This is the first table with a foreign key, so it is placed after Categories. Name
            // is capped at 60 characters and ShortName at 18, and SQL Server rejects longer values
            // instead of shortening them. VatRate is nullable here, unlike
            // BusinessSettings.VatRate, and VatExempt is a separate required bit.
            migrationBuilder.CreateTable(
                name: "MenuItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: false),
                    ShortName = table.Column<string>(type: "nvarchar(18)", maxLength: 18, nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    VatRate = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: true),
                    VatExempt = table.Column<bool>(type: "bit", nullable: false),
                    ErpItemCode = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ImageFileId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MenuItems", x => x.Id);
                    // Deleting a category removes its items here, and
                    // FK_MenuItemPrices_MenuItems_MenuItemId then removes their prices. For
                    // example, a category with 3 items, each priced in 2 lists, loses 1 + 3 + 6 =
                    // 10 rows.
                    table.ForeignKey(
                        name: "FK_MenuItems_Categories_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after both JournalEntries and LedgerAccounts, which it references. Debit and
            // Credit are both required decimal(18,4), so every line carries both amounts, for
            // example Debit 25.0000 with Credit 0.0000. No check constraint ties the two together
            // or makes an entry's lines balance.
            migrationBuilder.CreateTable(
                name: "JournalLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    JournalEntryId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AccountId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Debit = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Credit = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    Memo = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    SourceType = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    SourceId = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JournalLines", x => x.Id);
                    // Deleting a journal entry deletes all of its lines.
                    table.ForeignKey(
                        name: "FK_JournalLines_JournalEntries_JournalEntryId",
                        column: x => x.JournalEntryId,
                        principalTable: "JournalEntries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This second cascade comes from a different principal table. A line is
                    // therefore removed when either its entry or its account is deleted.
                    table.ForeignKey(
                        name: "FK_JournalLines_LedgerAccounts_AccountId",
                        column: x => x.AccountId,
                        principalTable: "LedgerAccounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PriceAddOn is a required decimal(18,4). IsDefault has no rule limiting how many
            // options in a group carry it.
            migrationBuilder.CreateTable(
                name: "ModifierOptions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    GroupId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    PriceAddOn = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    IsDefault = table.Column<bool>(type: "bit", nullable: false),
                    Active = table.Column<bool>(type: "bit", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ModifierOptions", x => x.Id);
                    // Options belong to exactly one group, since GroupId is required. Deleting the
                    // group deletes them.
                    table.ForeignKey(
                        name: "FK_ModifierOptions_ModifierGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "ModifierGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Value is stored as text of at most 40 characters. There is no unique index on RoleId
            // and PermissionKey together, so the database accepts the same permission twice for
            // one role.
            migrationBuilder.CreateTable(
                name: "RolePermissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PermissionKey = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Value = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RolePermissions", x => x.Id);
                    // Permission rows are removed with their role.
                    table.ForeignKey(
                        name: "FK_RolePermissions_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PinHash and PinLength are required. PinLookup is a separate nullable column that
            // carries the filtered unique index created below. UserName and PasswordHash are
            // nullable. FailedAttempts is a required int, and LockedUntil may be null.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    NormalizedName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    PinHash = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    PinLookup = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    PinLength = table.Column<int>(type: "int", nullable: false),
                    RoleId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    MustChangePin = table.Column<bool>(type: "bit", nullable: false),
                    UserName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    PasswordHash = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    FailedAttempts = table.Column<int>(type: "int", nullable: false),
                    LockedUntil = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                    // Cascade from Roles, so a role deletion removes its users here. User Guids
                    // stored in tables without foreign keys, such as AuditEntries and
                    // PriceChangeLogs, stay as they are.
                    table.ForeignKey(
                        name: "FK_Users_Roles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Roles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after MenuItems and PriceLists, which it references. There is no unique
            // index on MenuItemId and PriceListId together, so two prices for the same item in the
            // same list are accepted.
            migrationBuilder.CreateTable(
                name: "MenuItemPrices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    MenuItemId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PriceListId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Price = table.Column<decimal>(type: "decimal(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MenuItemPrices", x => x.Id);
                    // Deleting a menu item removes its price in every list.
                    table.ForeignKey(
                        name: "FK_MenuItemPrices_MenuItems_MenuItemId",
                        column: x => x.MenuItemId,
                        principalTable: "MenuItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a price list removes every item's price in that list. The menu
                    // items themselves remain.
                    table.ForeignKey(
                        name: "FK_MenuItemPrices_PriceLists_PriceListId",
                        column: x => x.PriceListId,
                        principalTable: "PriceLists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created before Terminals even though OwningTerminalId points at Terminals. The
            // constraint for that column is added at the end of Up, once Terminals exists. Status
            // is limited to 40 characters, and LastError and DispenseTemplate are unbounded.
            migrationBuilder.CreateTable(
                name: "Printers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Address = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    ConnectionMode = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    OwningTerminalId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PaperWidthMm = table.Column<int>(type: "int", nullable: false),
                    CutAfterSlip = table.Column<bool>(type: "bit", nullable: false),
                    DispenseTemplate = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DispenseHeader = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    OpenDrawerOnReceipt = table.Column<bool>(type: "bit", nullable: false),
                    Status = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    LastError = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastPrintedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Printers", x => x.Id);
                });

            // Content is a required varbinary(max), so a job always carries its bytes. TextPreview
            // and NextAttemptAt are also required. TicketId and CreatedByUserId are Guids with no
            // foreign key.
            migrationBuilder.CreateTable(
                name: "PrintJobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    PrinterId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Kind = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    Status = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: false),
                    Content = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    TextPreview = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Attempts = table.Column<int>(type: "int", nullable: false),
                    LastError = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    SentAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    TicketId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    CreatedByUserId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Label = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    IsReprint = table.Column<bool>(type: "bit", nullable: false),
                    SlipClearedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    DiscardReason = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrintJobs", x => x.Id);
                    // Deleting a printer deletes all of its jobs, whatever their Status.
                    table.ForeignKey(
                        name: "FK_PrintJobs_Printers_PrinterId",
                        column: x => x.PrinterId,
                        principalTable: "Printers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after Printers because two of its columns reference it. LocalPrintersJson is
            // a required nvarchar(max), so every insert must supply a value. PriceListId is a
            // plain Guid with no foreign key to PriceLists.
            migrationBuilder.CreateTable(
                name: "Terminals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    DeviceTokenHash = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Active = table.Column<bool>(type: "bit", nullable: false),
                    RevokedAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    DispensePrinterId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    DispenseHeader = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ReceiptPrinterId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    PriceListId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    LastSeenAt = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    AppVersion = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    LocalPrintersJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PinLockedUntil = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true),
                    RowVersion = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Terminals", x => x.Id);
                    // No onDelete is given, so the builder's default NoAction applies. SQL Server
                    // rejects deleting a printer that is still some terminal's dispense printer
                    // until that column is cleared.
                    table.ForeignKey(
                        name: "FK_Terminals_Printers_DispensePrinterId",
                        column: x => x.DispensePrinterId,
                        principalTable: "Printers",
                        principalColumn: "Id");
                    // The same rule applies for the receipt printer. One printer may be both the
                    // dispense and the receipt printer of a terminal, because the two columns are
                    // independent.
                    table.ForeignKey(
                        name: "FK_Terminals_Printers_ReceiptPrinterId",
                        column: x => x.ReceiptPrinterId,
                        principalTable: "Printers",
                        principalColumn: "Id");
                });

            // SQL Server does not index foreign key columns on its own. Each index from here on
            // covers one such column, serving joins on it and the row searches made by cascade
            // deletes and key checks.
            migrationBuilder.CreateIndex(
                name: "IX_JournalLines_AccountId",
                table: "JournalLines",
                column: "AccountId");

            // This index lets the cascade from JournalEntries find an entry's lines without
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_JournalLines_JournalEntryId",
                table: "JournalLines",
                column: "JournalEntryId");

            // Used when a menu item's prices are looked up or removed by cascade.
            migrationBuilder.CreateIndex(
                name: "IX_MenuItemPrices_MenuItemId",
                table: "MenuItemPrices",
                column: "MenuItemId");

            // Used when a price list's rows are looked up or removed by cascade.
            migrationBuilder.CreateIndex(
                name: "IX_MenuItemPrices_PriceListId",
                table: "MenuItemPrices",
                column: "PriceListId");

            // Supports listing a category's items and the cascade from Categories.
            migrationBuilder.CreateIndex(
                name: "IX_MenuItems_CategoryId",
                table: "MenuItems",
                column: "CategoryId");

            // Supports reading a group's options and the cascade from ModifierGroups.
            migrationBuilder.CreateIndex(
                name: "IX_ModifierOptions_GroupId",
                table: "ModifierOptions",
                column: "GroupId");

            // Built before the foreign key it serves exists, since an index needs only the column.
            migrationBuilder.CreateIndex(
                name: "IX_Printers_OwningTerminalId",
                table: "Printers",
                column: "OwningTerminalId");

            // Supports finding a printer's jobs and the cascade from Printers.
            migrationBuilder.CreateIndex(
                name: "IX_PrintJobs_PrinterId",
                table: "PrintJobs",
                column: "PrinterId");

            // Supports loading a role's permissions and the cascade from Roles.
            migrationBuilder.CreateIndex(
                name: "IX_RolePermissions_RoleId",
                table: "RolePermissions",
                column: "RoleId");

            // Supports the NoAction check made when a printer is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Terminals_DispensePrinterId",
                table: "Terminals",
                column: "DispensePrinterId");

            // Serves the receipt printer key in the same way.
            migrationBuilder.CreateIndex(
                name: "IX_Terminals_ReceiptPrinterId",
                table: "Terminals",
                column: "ReceiptPrinterId");

            // Uniqueness covers only active users whose PinLookup is neither null nor empty. Two
            // active users with the same value are rejected. An active and an inactive user may
            // share it, and any number of inactive users may. Without the filter, SQL Server would
            // also allow only one NULL in the column.
            migrationBuilder.CreateIndex(
                name: "IX_Users_PinLookup",
                table: "Users",
                column: "PinLookup",
                unique: true,
                filter: "[Active] = 1 AND [PinLookup] IS NOT NULL AND [PinLookup] <> ''");

            // Supports finding a role's users and the cascade from Roles.
            migrationBuilder.CreateIndex(
                name: "IX_Users_RoleId",
                table: "Users",
                column: "RoleId");

            // This closes the cycle between Printers and Terminals, and it can only run now that
            // both tables exist. With the default NoAction, deleting a terminal that still owns
            // printers is rejected until their OwningTerminalId is cleared.
            migrationBuilder.AddForeignKey(
                name: "FK_Printers_Terminals_OwningTerminalId",
                table: "Printers",
                column: "OwningTerminalId",
                principalTable: "Terminals",
                principalColumn: "Id");
        
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down must drop Terminals before Printers, because Terminals references Printers.
            // Printers also references Terminals through this key, so the key is removed first and
            // the later drops can succeed.
            migrationBuilder.DropForeignKey(
                name: "FK_Printers_Terminals_OwningTerminalId",
                table: "Printers");

            // The sessions and menu tables this migration also creates, each table before the one it references.
            migrationBuilder.DropTable(
                name: "UserSessions");

            // Dropped before MenuItems and PriceLists, the two tables it references.
            migrationBuilder.DropTable(
                name: "MenuItemPrices");

            // No foreign keys, so its position in the drops is free.
            migrationBuilder.DropTable(
                name: "ModifierGroupAssignments");

            // Dropped before ModifierGroups, which its GroupId references.
            migrationBuilder.DropTable(
                name: "ModifierOptions");

            // No foreign keys, so any position works.
            migrationBuilder.DropTable(
                name: "PriceChangeLogs");

            // Dropped after MenuItemPrices, its only dependent, and before Categories, which it
            // references.
            migrationBuilder.DropTable(
                name: "MenuItems");

            // Safe to drop now that MenuItemPrices is gone.
            migrationBuilder.DropTable(
                name: "PriceLists");

            // Safe to drop now that ModifierOptions is gone.
            migrationBuilder.DropTable(
                name: "ModifierGroups");

            // Safe to drop now that MenuItems is gone.
            migrationBuilder.DropTable(
                name: "Categories");

            // ApprovalGrants, AuditEntries, BusinessSettings and IdempotencyRecords have no keys
            // in either direction.
            migrationBuilder.DropTable(
                name: "ApprovalGrants");

            migrationBuilder.DropTable(
                name: "AuditEntries");

            migrationBuilder.DropTable(
                name: "BusinessSettings");

            migrationBuilder.DropTable(
                name: "IdempotencyRecords");

            // Dropped before JournalEntries and LedgerAccounts, which it references.
            migrationBuilder.DropTable(
                name: "JournalLines");

            // Licences and PinFailures have no foreign keys.
            migrationBuilder.DropTable(
                name: "Licences");

            migrationBuilder.DropTable(
                name: "PinFailures");

            // Dropped before Printers, which it references.
            migrationBuilder.DropTable(
                name: "PrintJobs");

            // Dropped before Roles, along with Users.
            migrationBuilder.DropTable(
                name: "RolePermissions");

            // StoredFiles and TerminalPairings have no foreign keys.
            migrationBuilder.DropTable(
                name: "StoredFiles");

            migrationBuilder.DropTable(
                name: "TerminalPairings");

            // The last table referencing Roles is removed here.
            migrationBuilder.DropTable(
                name: "Users");

            // Its only dependent, JournalLines, is already gone.
            migrationBuilder.DropTable(
                name: "JournalEntries");

            // JournalLines was its only dependent.
            migrationBuilder.DropTable(
                name: "LedgerAccounts");

            // RolePermissions and Users are already dropped.
            migrationBuilder.DropTable(
                name: "Roles");

            // Its keys to Printers go with it, and the key from Printers back to Terminals was
            // dropped at the start.
            migrationBuilder.DropTable(
                name: "Terminals");

            // Every table that referenced Printers has been dropped by this point.
            migrationBuilder.DropTable(
                name: "Printers");
        }
    }
}
