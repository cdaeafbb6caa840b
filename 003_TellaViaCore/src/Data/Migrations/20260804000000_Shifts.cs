/*
 * Ties expenses and invoices to a shift through BoxLocalId. It adds opening cash, cash-in and the
 * platform's shift id to CashierBoxes, and adds the number, kind, totals and tender split to
 * Invoices.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TellaVia.Core.Data.Migrations;

/// <summary>A shift's opening cash, deposits and expenses, and the figures its invoices add up to.</summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260804000000_Shifts")]
public sealed class Shifts : Migration
{
    /// <summary>
    /// SQLite's AUTOINCREMENT starts LocalId at 1, so an expense from before this migration, given
    /// BoxLocalId 0, matches no shift, while older invoices keep a null BoxLocalId. The defaults
    /// follow the entities: Kind 1 is a sale and 'expense' takes cash out. The two BoxLocalId
    /// indexes serve gathering a shift's expenses and invoices for its figures.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        ALTER TABLE CashierBoxes ADD COLUMN ServerId INTEGER NULL;
        ALTER TABLE CashierBoxes ADD COLUMN StartAmount TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE CashierBoxes ADD COLUMN CashIn TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE PosExpenses ADD COLUMN BoxLocalId INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE PosExpenses ADD COLUMN Kind TEXT NOT NULL DEFAULT 'expense';
        ALTER TABLE PosExpenses ADD COLUMN UserId INTEGER NULL;
        CREATE INDEX IX_PosExpenses_BoxLocalId ON PosExpenses (BoxLocalId);
        ALTER TABLE Invoices ADD COLUMN Number TEXT NOT NULL DEFAULT '';
        ALTER TABLE Invoices ADD COLUMN Kind INTEGER NOT NULL DEFAULT 1;
        ALTER TABLE Invoices ADD COLUMN BoxLocalId INTEGER NULL;
        ALTER TABLE Invoices ADD COLUMN Total TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE Invoices ADD COLUMN Tax TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE Invoices ADD COLUMN Cash TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE Invoices ADD COLUMN Network TEXT NOT NULL DEFAULT '0.0';
        ALTER TABLE Invoices ADD COLUMN Bank TEXT NOT NULL DEFAULT '0.0';
        CREATE INDEX IX_Invoices_BoxLocalId ON Invoices (BoxLocalId);
        """);
}
