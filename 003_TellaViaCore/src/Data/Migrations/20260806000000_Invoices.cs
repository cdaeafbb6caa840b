using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TellaVia.Core.Data.Migrations;

/// <summary>The store's VAT rate that a sale is issued at, and the customer it is sold to.</summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260806000000_Invoices")]
public sealed class Invoices : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        ALTER TABLE Stores ADD COLUMN VatRate TEXT NOT NULL DEFAULT '15.0';
        ALTER TABLE Invoices ADD COLUMN CustomerId INTEGER NULL;
        """);
}
