/*
 * Creates the till's first SQLite tables for PosDbContext in one raw SQL batch. EF Core applies
 * this migration before the others here because it orders migrations by the id in the Migration
 * attribute. Several tables start with only some of their entity's columns, and the
 * ZatcaReporting, PlatformLink and Shifts migrations add the rest with ALTER TABLE.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TellaVia.Core.Data.Migrations;

/// <summary>The tables the till started with.</summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260801000000_Foundation")]
public sealed class Foundation : Migration
{
    /// <summary>
    /// Column types follow how the SQLite provider stores each CLR type: long and int as INTEGER,
    /// bool as INTEGER 0 or 1, string as TEXT, and decimal and DateTime as TEXT, which is why
    /// Amount, CountedCash and OpenedAt are TEXT. Branches and TemplateInvoices get composite keys
    /// that match their entities' PrimaryKey attributes, because a branch id or a template type is
    /// unique only within a store. The InvoiceItems index serves fetching an invoice's lines by
    /// InvoiceUuid.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        CREATE TABLE Stores (
            StoreId INTEGER NOT NULL PRIMARY KEY, Name TEXT NULL, CurrencyCode TEXT NULL,
            LogoSize TEXT NULL, SignatureSize TEXT NULL, StampSize TEXT NULL, BarcodeSettings TEXT NULL);
        CREATE TABLE Branches (
            StoreId INTEGER NOT NULL, BranchId INTEGER NOT NULL, Name TEXT NULL,
            InvoiceTemplate INTEGER NOT NULL, PRIMARY KEY (StoreId, BranchId));
        CREATE TABLE PosUsers (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, StoreId INTEGER NOT NULL, Name TEXT NOT NULL,
            ApiToken TEXT NULL, PinHash TEXT NULL, PatternHash TEXT NULL);
        CREATE TABLE CashierBoxes (
            LocalId INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, UserId INTEGER NOT NULL,
            StoreId INTEGER NOT NULL, BranchId INTEGER NOT NULL, Status INTEGER NOT NULL,
            OpenedAt TEXT NULL, ClosedAt TEXT NULL, CountedCash TEXT NULL, Variance TEXT NULL,
            VarianceReason TEXT NULL, ParkedCash TEXT NULL, ResumeVariance TEXT NULL, SyncStatus TEXT NULL);
        CREATE TABLE PosExpenses (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Title TEXT NOT NULL, Amount TEXT NOT NULL,
            CreatedAt TEXT NULL);
        CREATE TABLE Invoices (
            LocalUuid TEXT NOT NULL PRIMARY KEY, StoreId INTEGER NOT NULL, BranchId INTEGER NOT NULL,
            ServerUuid TEXT NULL, Status TEXT NOT NULL, OrderNumber INTEGER NULL, OrderType TEXT NULL);
        CREATE TABLE InvoiceItems (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, InvoiceUuid TEXT NOT NULL, ProductId INTEGER NULL);
        CREATE INDEX IX_InvoiceItems_InvoiceUuid ON InvoiceItems (InvoiceUuid);
        CREATE TABLE TemplateInvoices (
            StoreId INTEGER NOT NULL, Type INTEGER NOT NULL, Contents TEXT NULL, PRIMARY KEY (StoreId, Type));
        CREATE TABLE Products (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, StoreId INTEGER NOT NULL, Image TEXT NULL);
        CREATE TABLE Printers (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, SystemName TEXT NULL,
            Paper TEXT NOT NULL, Transport TEXT NOT NULL, IsActive INTEGER NOT NULL);
        CREATE TABLE PosTasks (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, Title TEXT NOT NULL, DueDate TEXT NOT NULL,
            IsDone INTEGER NOT NULL, CustomerName TEXT NULL, Notes TEXT NULL);
        CREATE TABLE DeviceEgs (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, BranchId INTEGER NOT NULL, Environment TEXT NOT NULL,
            Status TEXT NOT NULL, SigningEnabled INTEGER NOT NULL, ProductionCsid TEXT NULL,
            ProductionSecret TEXT NULL);
        """);
}
