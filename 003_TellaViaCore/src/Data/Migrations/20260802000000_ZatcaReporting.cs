/*
 * Adds to Invoices the columns for signing an invoice and reporting it to ZATCA, and an index over
 * the signing unit and the reporting status.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TellaVia.Core.Data.Migrations;

/// <summary>What the reporter records on an invoice it sends to ZATCA.</summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260802000000_ZatcaReporting")]
public sealed class ZatcaReporting : Migration
{
    /// <summary>
    /// SQLite's ADD COLUMN accepts a NOT NULL column only with a default. Existing invoices
    /// therefore get IssuedAt '0001-01-01 00:00:00', DateTime.MinValue's text, and ZatcaAttempts 0,
    /// and they stay unsigned with a null ZatcaStatus. The index leads with EgsId, so it also
    /// serves lookups by unit alone.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        ALTER TABLE Invoices ADD COLUMN IssuedAt TEXT NOT NULL DEFAULT '0001-01-01 00:00:00';
        ALTER TABLE Invoices ADD COLUMN SignedXml TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN InvoiceHash TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN ZatcaUuid TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN EgsId INTEGER NULL;
        ALTER TABLE Invoices ADD COLUMN ZatcaStatus TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN ZatcaAttempts INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE Invoices ADD COLUMN ZatcaNextAttemptAt TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN ZatcaError TEXT NULL;
        CREATE INDEX IX_Invoices_EgsId_ZatcaStatus ON Invoices (EgsId, ZatcaStatus);
        """);
}
