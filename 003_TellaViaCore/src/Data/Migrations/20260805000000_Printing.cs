/*
 * Adds, in one raw SQL script, the columns that printing reads from a saved sale: the store's VAT
 * number, a printer's roles, and the invoice and line fields that a receipt or kitchen ticket
 * shows. EF Core finds this migration through its DbContext and Migration attributes and applies
 * it in the order of its migration ID.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TellaVia.Core.Data.Migrations;

/// <summary>What a receipt, a kitchen ticket and a printer's role read from the saved sale.</summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260805000000_Printing")]
public sealed class Printing : Migration
{
    /// <summary>
    /// SQLite cannot add a NOT NULL column without a default, so each one carries a default that
    /// rows already saved take. Amounts are TEXT because EF Core's SQLite provider stores decimals
    /// that way.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        ALTER TABLE Stores ADD COLUMN VatNumber TEXT NULL;
        ALTER TABLE Printers ADD COLUMN Roles TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN PaymentMethod INTEGER NOT NULL DEFAULT 2;
        ALTER TABLE Invoices ADD COLUMN Discount TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE Invoices ADD COLUMN CustomerName TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN CustomerPhone TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN CashierName TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN QrPayload TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN SyncError TEXT NULL;
        ALTER TABLE InvoiceItems ADD COLUMN Name TEXT NOT NULL DEFAULT '';
        ALTER TABLE InvoiceItems ADD COLUMN NameEn TEXT NULL;
        ALTER TABLE InvoiceItems ADD COLUMN Quantity TEXT NOT NULL DEFAULT '1.0';
        ALTER TABLE InvoiceItems ADD COLUMN UnitPrice TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE InvoiceItems ADD COLUMN Total TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE InvoiceItems ADD COLUMN Tax TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE InvoiceItems ADD COLUMN Note TEXT NULL;
        """);
}
