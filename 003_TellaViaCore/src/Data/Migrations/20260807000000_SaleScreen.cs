/*
 * Creates the HeldCarts table and adds the coupon code and loyalty points to invoices, in one SQL
 * script applied by this migration's ID.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TellaVia.Core.Data.Migrations;

/// <summary>Held carts, and the coupon and loyalty points a sale used.</summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260807000000_SaleScreen")]
public sealed class SaleScreen : Migration
{
    /// <summary>
    /// AUTOINCREMENT keeps SQLite from reusing a deleted cart's LocalId, and invoices already saved
    /// take 0 loyalty points.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        CREATE TABLE HeldCarts (
            LocalId INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, StoreId INTEGER NOT NULL, UserId INTEGER NOT NULL,
            Label TEXT NOT NULL, CreatedAt TEXT NOT NULL, Payload TEXT NOT NULL);
        ALTER TABLE Invoices ADD COLUMN CouponCode TEXT NULL;
        ALTER TABLE Invoices ADD COLUMN LoyaltyPoints INTEGER NOT NULL DEFAULT 0;
        """);
}
