/*
 * Creates the point of sale's whole SQLite schema in one step: cash sessions with their currencies
 * and movements, drawer openings, customers and their balance movements, categories and products
 * with their stock movements, sales with their lines, payments and returns, held sales, saved
 * discounts, users, user access and document numbering. Up creates the ten tables without foreign
 * keys first, then each table only after the tables its foreign keys point at, and all indexes
 * last. Down drops every table that holds a foreign key before the table it points at, so neither
 * direction refers to a missing table. Money, quantities and dates are declared as TEXT columns
 * and flags as INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WeldeRia.EntityFramework.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Sqlite:Autoincrement annotation on Id, used by every integer key here but one,
            // makes it INTEGER PRIMARY KEY AUTOINCREMENT, so SQLite hands out increasing ids and
            // never reuses the id of a deleted row. CashSessionId, UserId and AuthorizedById are
            // nullable integers with no foreign key. The database does not check that they point
            // at an existing row, and it does not clear them when that row is deleted.
            migrationBuilder.CreateTable(
                name: "CashDrawerOpening",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OpenedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CashSessionId = table.Column<int>(type: "INTEGER", nullable: true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    AuthorizedById = table.Column<int>(type: "INTEGER", nullable: true),
                    IsTest = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashDrawerOpening", x => x.Id);
                });

            // Only OpenedAtUtc and OpeningAmount are required. Every closing column (ClosedAtUtc,
            // CountedAmount, ExpectedAmount, DifferenceAmount, ClosingNote and the closing user
            // ids) is nullable, so a row can be inserted with only its opening fields and
            // completed later.
            migrationBuilder.CreateTable(
                name: "CashSession",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OpenedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OpeningAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    OpeningNote = table.Column<string>(type: "TEXT", nullable: true),
                    ClosedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CountedAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    ExpectedAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    DifferenceAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    ClosingNote = table.Column<string>(type: "TEXT", nullable: true),
                    OpenedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    OpenedAuthorizedById = table.Column<int>(type: "INTEGER", nullable: true),
                    ClosedByUserId = table.Column<int>(type: "INTEGER", nullable: true),
                    ClosedAuthorizedById = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashSession", x => x.Id);
                });

            // These rows hold per-currency amounts of a session. CashSessionId is required but has
            // no foreign key to CashSession, so deleting a session does not cascade here as it
            // does for CashMovement. The unique index on CashSessionId and CurrencyCode below
            // allows one row per session and currency.
            migrationBuilder.CreateTable(
                name: "CashSessionCurrency",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CashSessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: false),
                    OpeningAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CountedAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    ExpectedAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    DifferenceAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    ClosingExchangeRate = table.Column<decimal>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashSessionCurrency", x => x.Id);
                });

            // CategoryName is required, but no index is created on it and nothing makes it unique,
            // so two categories may carry the same name.
            migrationBuilder.CreateTable(
                name: "Category",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CategoryName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Category", x => x.Id);
                });

            // Balance is required, so a customer with nothing owed holds zero rather than null.
            // Phone, Email, Address and Note are all optional.
            migrationBuilder.CreateTable(
                name: "Customer",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerName = table.Column<string>(type: "TEXT", nullable: false),
                    Balance = table.Column<decimal>(type: "TEXT", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Address = table.Column<string>(type: "TEXT", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customer", x => x.Id);
                });

            // This is the only table keyed by text instead of an integer Id. Each Document name
            // appears once, and inserting the same name a second time fails on the primary key.
            migrationBuilder.CreateTable(
                name: "DocumentNumbering",
                columns: table => new
                {
                    Document = table.Column<string>(type: "TEXT", nullable: false),
                    MinimumNext = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentNumbering", x => x.Document);
                });

            // The model caps Name at 100 characters and SaleDiscountName at 30. The column type is
            // plain TEXT, which SQLite stores at any length, so these limits hold only where the
            // application enforces them. CustomerId and DiscountAuthorizedById have no foreign
            // key.
            migrationBuilder.CreateTable(
                name: "HeldSale",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    HeldAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsOnScreen = table.Column<bool>(type: "INTEGER", nullable: false),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerNameSnapshot = table.Column<string>(type: "TEXT", nullable: true),
                    SaleDiscountKind = table.Column<int>(type: "INTEGER", nullable: true),
                    SaleDiscountValue = table.Column<decimal>(type: "TEXT", nullable: true),
                    SaleDiscountName = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    DiscountAuthorizedById = table.Column<int>(type: "INTEGER", nullable: true),
                    Subtotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    Total = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HeldSale", x => x.Id);
                });

            // Name uses SQLite's NOCASE collation, so comparisons on it and its unique index treat
            // names that differ only in ASCII letter case as equal. NOCASE does not fold letters
            // outside ASCII, such as accented ones.
            migrationBuilder.CreateTable(
                name: "SavedDiscount",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false, collation: "NOCASE"),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SavedDiscount", x => x.Id);
                });

            // Name, Role, PinHash, Permissions, IsActive and CreatedUtc are required, and only
            // DeactivatedUtc may be null. No index is created on Name, so two users may share one.
            migrationBuilder.CreateTable(
                name: "User",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Role = table.Column<int>(type: "INTEGER", nullable: false),
                    PinHash = table.Column<string>(type: "TEXT", nullable: false),
                    Permissions = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeactivatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_User", x => x.Id);
                });

            // Id is the only integer key here without the Sqlite:Autoincrement annotation. The
            // table has no foreign key, so nothing in the schema ties its rows to User or makes
            // the database delete them together.
            migrationBuilder.CreateTable(
                name: "UserAccess",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    PinSalt = table.Column<string>(type: "TEXT", nullable: false),
                    RecoveryKeyHash = table.Column<string>(type: "TEXT", nullable: true),
                    RecoveryKeyCreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RecoveryWhatsApp = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserAccess", x => x.Id);
                });

            // This is the first table with a foreign key, and it is created after CashSession so
            // that the reference resolves. Unlike CashSessionCurrency, CurrencyCode here is
            // nullable. UserId and AuthorizedById have no foreign key.
            migrationBuilder.CreateTable(
                name: "CashMovement",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CashSessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    MovementType = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: true),
                    MovementDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    AuthorizedById = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CashMovement", x => x.Id);
                    // This key cascades. Deleting a cash session deletes all its movements with it
                    // whenever SQLite enforces foreign keys on the connection.
                    table.ForeignKey(
                        name: "FK_CashMovement_CashSession_CashSessionId",
                        column: x => x.CashSessionId,
                        principalTable: "CashSession",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Barcode is nullable and uses NOCASE, which matches ProductBarcode, whose
            // CodeComparer ignores case and whose Spellings relies on this collation.
            // ProductBarcode.Normalize returns null for a blank code, and nulls never clash in the
            // unique index below. SoldBy, Status and TracksStock are required.
            // WholesaleMinQuantity is the only nullable amount.
            migrationBuilder.CreateTable(
                name: "Product",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProductName = table.Column<string>(type: "TEXT", nullable: false),
                    Barcode = table.Column<string>(type: "TEXT", nullable: true, collation: "NOCASE"),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    WholesalePrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    WholesaleMinQuantity = table.Column<decimal>(type: "TEXT", nullable: true),
                    CostPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Stock = table.Column<decimal>(type: "TEXT", nullable: false),
                    SoldBy = table.Column<int>(type: "INTEGER", nullable: false),
                    CategoryId = table.Column<int>(type: "INTEGER", nullable: true),
                    Status = table.Column<bool>(type: "INTEGER", nullable: false),
                    TracksStock = table.Column<bool>(type: "INTEGER", nullable: false),
                    ImagePath = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Product", x => x.Id);
                    // No onDelete is given, so the key uses ReferentialAction.NoAction. While
                    // foreign keys are enforced, deleting a category that a product still points
                    // at is refused. The delete neither cascades nor clears CategoryId, even
                    // though CategoryId itself is nullable.
                    table.ForeignKey(
                        name: "FK_Product_Category_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "Category",
                        principalColumn: "Id");
                });

            // CustomerNameSnapshot is required, so every movement keeps a customer name as text.
            // CashRounding, BalanceBefore and BalanceAfter are non-nullable, so zero stands for
            // none. SaleId and CashSessionId are nullable and have no foreign key, so deleting a
            // sale or session does not touch them.
            migrationBuilder.CreateTable(
                name: "CustomerBalanceMovement",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: false),
                    MovementType = table.Column<int>(type: "INTEGER", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    MovementDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CashSessionId = table.Column<int>(type: "INTEGER", nullable: true),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: true),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: true),
                    ExchangeRate = table.Column<decimal>(type: "TEXT", nullable: true),
                    ForeignAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    ForeignChange = table.Column<decimal>(type: "TEXT", nullable: true),
                    MainChange = table.Column<decimal>(type: "TEXT", nullable: true),
                    ChangeCurrencyCode = table.Column<string>(type: "TEXT", nullable: true),
                    ChangeExchangeRate = table.Column<decimal>(type: "TEXT", nullable: true),
                    CashRounding = table.Column<decimal>(type: "TEXT", nullable: false),
                    SaleId = table.Column<int>(type: "INTEGER", nullable: true),
                    BalanceBefore = table.Column<decimal>(type: "TEXT", nullable: false),
                    BalanceAfter = table.Column<decimal>(type: "TEXT", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    AuthorizedById = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerNameSnapshot = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerBalanceMovement", x => x.Id);
                    // This key cascades. Deleting a customer deletes the customer's whole balance
                    // history.
                    table.ForeignKey(
                        name: "FK_CustomerBalanceMovement_Customer_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customer",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Number is separate from Id, and the unique index IX_Sale_Number below keeps any two
            // sales from sharing one. PaymentMethod is required text. CashSessionId, UserId and
            // DiscountAuthorizedById carry no foreign key. CashRounding and DiscountAmount are
            // required, so zero stands for none.
            migrationBuilder.CreateTable(
                name: "Sale",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Number = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: false),
                    SaleDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<int>(type: "INTEGER", nullable: true),
                    CashSessionId = table.Column<int>(type: "INTEGER", nullable: true),
                    DiscountAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CashRounding = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountPercentage = table.Column<decimal>(type: "TEXT", nullable: true),
                    DiscountName = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    DiscountAuthorizedById = table.Column<int>(type: "INTEGER", nullable: true),
                    CustomerNameSnapshot = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sale", x => x.Id);
                    // No onDelete is given, so this key uses NoAction. While foreign keys are
                    // enforced, a customer with sales cannot be deleted, even though the
                    // customer's balance movements would cascade. CustomerId stays nullable, so a
                    // sale may have no customer.
                    table.ForeignKey(
                        name: "FK_Sale_Customer_CustomerId",
                        column: x => x.CustomerId,
                        principalTable: "Customer",
                        principalColumn: "Id");
                });

            // ProductId is nullable with no foreign key, while ProductName, UnitPrice and Quantity
            // are required on the line. A held line therefore keeps its product's name and price
            // even when no product row matches. DiscountName has the same 30-character model limit
            // as the other discount names.
            migrationBuilder.CreateTable(
                name: "HeldSaleLine",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    HeldSaleId = table.Column<int>(type: "INTEGER", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProductName = table.Column<string>(type: "TEXT", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    ChangedUnitPrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    PriceChangeAuthorizedById = table.Column<int>(type: "INTEGER", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountAsked = table.Column<decimal>(type: "TEXT", nullable: true),
                    DiscountKind = table.Column<int>(type: "INTEGER", nullable: true),
                    DiscountValue = table.Column<decimal>(type: "TEXT", nullable: true),
                    DiscountName = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HeldSaleLine", x => x.Id);
                    // This key cascades. Deleting a held sale deletes its lines.
                    table.ForeignKey(
                        name: "FK_HeldSaleLine_HeldSale_HeldSaleId",
                        column: x => x.HeldSaleId,
                        principalTable: "HeldSale",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row stores StockSnapshot and StockAfterMovement next to Quantity, so the stock
            // level at any movement can be read from that row alone, without replaying earlier
            // rows. ProductNameSnapshot is required text.
            migrationBuilder.CreateTable(
                name: "ProductInventoryMovement",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductNameSnapshot = table.Column<string>(type: "TEXT", nullable: false),
                    MovementType = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    MovementDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StockSnapshot = table.Column<decimal>(type: "TEXT", nullable: false),
                    StockAfterMovement = table.Column<decimal>(type: "TEXT", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", nullable: true),
                    SaleId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ProductInventoryMovement", x => x.Id);
                    // This key cascades. Deleting a product deletes its whole inventory history.
                    table.ForeignKey(
                        name: "FK_ProductInventoryMovement_Product_ProductId",
                        column: x => x.ProductId,
                        principalTable: "Product",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This key uses SetNull. Deleting a sale keeps the stock movements it caused
                    // and only clears their SaleId, which works because the column is nullable. A
                    // non-nullable column would make the delete fail instead.
                    table.ForeignKey(
                        name: "FK_ProductInventoryMovement_Sale_SaleId",
                        column: x => x.SaleId,
                        principalTable: "Sale",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // ProductId is nullable and has no foreign key, and ProductName and Price are
            // required. A detail line therefore stays readable on its own whether or not a product
            // row still matches it. LineTotal, LineDiscount, SaleDiscountShare and
            // CashRoundingShare are required, while ListUnitPrice, DiscountPercentage and UnitCost
            // may be null.
            migrationBuilder.CreateTable(
                name: "SaleDetail",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SaleId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProductName = table.Column<string>(type: "TEXT", nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    ListUnitPrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    PriceChangeAuthorizedById = table.Column<int>(type: "INTEGER", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    LineTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    LineDiscount = table.Column<decimal>(type: "TEXT", nullable: false),
                    SaleDiscountShare = table.Column<decimal>(type: "TEXT", nullable: false),
                    CashRoundingShare = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountPercentage = table.Column<decimal>(type: "TEXT", nullable: true),
                    DiscountName = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    UnitCost = table.Column<decimal>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SaleDetail", x => x.Id);
                    // This key cascades. Deleting a sale deletes its detail lines, and through
                    // SaleReturnLine's own cascade, the return lines that point at them.
                    table.ForeignKey(
                        name: "FK_SaleDetail_Sale_SaleId",
                        column: x => x.SaleId,
                        principalTable: "Sale",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "SalePayment",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SaleId = table.Column<int>(type: "INTEGER", nullable: false),
                    PaymentMethod = table.Column<string>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    AmountReceived = table.Column<decimal>(type: "TEXT", nullable: true),
                    Reference = table.Column<string>(type: "TEXT", maxLength: 30, nullable: true),
                    CurrencyCode = table.Column<string>(type: "TEXT", nullable: true),
                    ExchangeRate = table.Column<decimal>(type: "TEXT", nullable: true),
                    ForeignAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    ForeignChange = table.Column<decimal>(type: "TEXT", nullable: true),
                    MainChange = table.Column<decimal>(type: "TEXT", nullable: true),
                    ChangeCurrencyCode = table.Column<string>(type: "TEXT", nullable: true),
                    ChangeExchangeRate = table.Column<decimal>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SalePayment", x => x.Id);
                    // This key cascades. A sale's payments are deleted with it.
                    table.ForeignKey(
                        name: "FK_SalePayment_Sale_SaleId",
                        column: x => x.SaleId,
                        principalTable: "Sale",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The model caps Reason at 120 characters. DebtAmount, RefundAmount and CompletesSale
            // are required, while every refund currency, rate and amount column besides
            // RefundAmount is nullable. CashSessionId, UserId and AuthorizedById carry no foreign
            // key.
            migrationBuilder.CreateTable(
                name: "SaleReturn",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SaleId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReturnDateTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CashSessionId = table.Column<int>(type: "INTEGER", nullable: true),
                    DebtAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    RefundMethod = table.Column<string>(type: "TEXT", nullable: true),
                    RefundAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    RefundCurrencyCode = table.Column<string>(type: "TEXT", nullable: true),
                    RefundExchangeRate = table.Column<decimal>(type: "TEXT", nullable: true),
                    RefundForeignAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    RefundMainCashAmount = table.Column<decimal>(type: "TEXT", nullable: true),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 120, nullable: true),
                    CompletesSale = table.Column<bool>(type: "INTEGER", nullable: false),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    AuthorizedById = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SaleReturn", x => x.Id);
                    // This key cascades. Deleting a sale deletes its returns.
                    table.ForeignKey(
                        name: "FK_SaleReturn_Sale_SaleId",
                        column: x => x.SaleId,
                        principalTable: "Sale",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each row ties a returned Quantity and Amount both to the return it belongs to and to
            // the sale detail line it comes from. Restocked is required.
            migrationBuilder.CreateTable(
                name: "SaleReturnLine",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SaleReturnId = table.Column<int>(type: "INTEGER", nullable: false),
                    SaleDetailId = table.Column<int>(type: "INTEGER", nullable: false),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Restocked = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SaleReturnLine", x => x.Id);
                    // Both foreign keys cascade, and both lead back to Sale, through SaleDetail
                    // and through SaleReturn. Deleting a sale therefore reaches its return lines
                    // by two paths, which SQLite accepts.
                    table.ForeignKey(
                        name: "FK_SaleReturnLine_SaleDetail_SaleDetailId",
                        column: x => x.SaleDetailId,
                        principalTable: "SaleDetail",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_SaleReturnLine_SaleReturn_SaleReturnId",
                        column: x => x.SaleReturnId,
                        principalTable: "SaleReturn",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes come after all tables, so each named table and column already exists. This
            // index serves lookups of a session's movements and the cascade from CashSession.
            migrationBuilder.CreateIndex(
                name: "IX_CashMovement_CashSessionId",
                table: "CashMovement",
                column: "CashSessionId");

            // The index is unique on the pair, not on either column. For example, session 5 may
            // hold one PEN row and one USD row, but a second PEN row for session 5 is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_CashSessionCurrency_CashSessionId_CurrencyCode",
                table: "CashSessionCurrency",
                columns: new[] { "CashSessionId", "CurrencyCode" },
                unique: true);

            // CashSessionId has no foreign key here, but it is indexed anyway, so finding the
            // movements of one session does not scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerBalanceMovement_CashSessionId",
                table: "CustomerBalanceMovement",
                column: "CashSessionId");

            // This index serves the cascade from Customer and the lookup of one customer's balance
            // history.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerBalanceMovement_CustomerId",
                table: "CustomerBalanceMovement",
                column: "CustomerId");

            // This index lets the cascade from HeldSale and the loading of a held sale's lines
            // find them by HeldSaleId.
            migrationBuilder.CreateIndex(
                name: "IX_HeldSaleLine_HeldSaleId",
                table: "HeldSaleLine",
                column: "HeldSaleId");

            // The index is unique on a NOCASE column, so it compares barcodes ignoring ASCII case.
            // With "ABC" stored, inserting "abc" fails. NULL never equals NULL in a SQLite unique
            // index, so any number of products may have no barcode.
            migrationBuilder.CreateIndex(
                name: "IX_Product_Barcode",
                table: "Product",
                column: "Barcode",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Product_CategoryId",
                table: "Product",
                column: "CategoryId");

            // The index is not unique, so products may share a name. It can serve lookups and
            // ordering by ProductName.
            migrationBuilder.CreateIndex(
                name: "IX_Product_ProductName",
                table: "Product",
                column: "ProductName");

            migrationBuilder.CreateIndex(
                name: "IX_ProductInventoryMovement_ProductId",
                table: "ProductInventoryMovement",
                column: "ProductId");

            // This index lets the SetNull action find the movements of a deleted sale without
            // scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_ProductInventoryMovement_SaleId",
                table: "ProductInventoryMovement",
                column: "SaleId");

            // CashSessionId on Sale has no foreign key, but this index lets a session's sales be
            // found directly.
            migrationBuilder.CreateIndex(
                name: "IX_Sale_CashSessionId",
                table: "Sale",
                column: "CashSessionId");

            migrationBuilder.CreateIndex(
                name: "IX_Sale_CustomerId",
                table: "Sale",
                column: "CustomerId");

            // The index is unique. The database rejects a second sale with an existing Number,
            // whatever the caller checked beforehand.
            migrationBuilder.CreateIndex(
                name: "IX_Sale_Number",
                table: "Sale",
                column: "Number",
                unique: true);

            // This index serves the cascade from Sale and the loading of a sale's lines.
            migrationBuilder.CreateIndex(
                name: "IX_SaleDetail_SaleId",
                table: "SaleDetail",
                column: "SaleId");

            // This index serves the cascade from Sale and the loading of a sale's payments.
            migrationBuilder.CreateIndex(
                name: "IX_SalePayment_SaleId",
                table: "SalePayment",
                column: "SaleId");

            // This index lets a session's returns be found directly, although CashSessionId on
            // SaleReturn has no foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_SaleReturn_CashSessionId",
                table: "SaleReturn",
                column: "CashSessionId");

            // This index serves the cascade from Sale and the listing of a sale's returns.
            migrationBuilder.CreateIndex(
                name: "IX_SaleReturn_SaleId",
                table: "SaleReturn",
                column: "SaleId");

            // This index serves the cascade from SaleDetail and the lookup of how much of a detail
            // line was already returned.
            migrationBuilder.CreateIndex(
                name: "IX_SaleReturnLine_SaleDetailId",
                table: "SaleReturnLine",
                column: "SaleDetailId");

            // This index serves the cascade from SaleReturn and the loading of a return's lines.
            migrationBuilder.CreateIndex(
                name: "IX_SaleReturnLine_SaleReturnId",
                table: "SaleReturnLine",
                column: "SaleReturnId");

            // The index is unique and uses the column's NOCASE collation, so two saved discounts
            // whose names differ only in ASCII letter case cannot both exist.
            migrationBuilder.CreateIndex(
                name: "IX_SavedDiscount_Name",
                table: "SavedDiscount",
                column: "Name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each table holding a foreign key is dropped before the table it points at, so no
            // drop leaves a key referring to a missing table. CashDrawerOpening holds no foreign
            // key, so its place is free.
            migrationBuilder.DropTable(
                name: "CashDrawerOpening");

            // CashMovement is dropped before CashSession, the table it points at.
            migrationBuilder.DropTable(
                name: "CashMovement");

            // CashSessionCurrency has no foreign key, so it can be dropped at any point.
            migrationBuilder.DropTable(
                name: "CashSessionCurrency");

            // CustomerBalanceMovement is dropped before Customer, the table it cascades from.
            migrationBuilder.DropTable(
                name: "CustomerBalanceMovement");

            migrationBuilder.DropTable(
                name: "DocumentNumbering");

            // HeldSaleLine goes before HeldSale.
            migrationBuilder.DropTable(
                name: "HeldSaleLine");

            // ProductInventoryMovement is dropped before both Product and Sale, the two tables it
            // references.
            migrationBuilder.DropTable(
                name: "ProductInventoryMovement");

            // SalePayment goes before Sale.
            migrationBuilder.DropTable(
                name: "SalePayment");

            // SaleReturnLine is dropped before SaleDetail and SaleReturn, both of which it
            // references.
            migrationBuilder.DropTable(
                name: "SaleReturnLine");

            migrationBuilder.DropTable(
                name: "SavedDiscount");

            // User and UserAccess have no foreign keys, so their order does not matter.
            migrationBuilder.DropTable(
                name: "User");

            migrationBuilder.DropTable(
                name: "UserAccess");

            // CashSession is dropped only after CashMovement is gone.
            migrationBuilder.DropTable(
                name: "CashSession");

            // HeldSale is dropped after its lines.
            migrationBuilder.DropTable(
                name: "HeldSale");

            // Product is dropped after ProductInventoryMovement and before Category, which it
            // references.
            migrationBuilder.DropTable(
                name: "Product");

            // SaleDetail and SaleReturn are dropped after SaleReturnLine and before Sale.
            migrationBuilder.DropTable(
                name: "SaleDetail");

            migrationBuilder.DropTable(
                name: "SaleReturn");

            // Category goes only once Product is gone.
            migrationBuilder.DropTable(
                name: "Category");

            // Sale is dropped after every table that references it, and before Customer, which it
            // references.
            migrationBuilder.DropTable(
                name: "Sale");

            // Customer comes last, because Sale and CustomerBalanceMovement both reference it.
            migrationBuilder.DropTable(
                name: "Customer");
        }
    }
}
