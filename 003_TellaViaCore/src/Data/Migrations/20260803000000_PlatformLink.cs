/*
 * Fills out Products with a name, a barcode number and a price. It creates the unit, category,
 * customer and device-setting tables, and links planner tasks to a user and a customer.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TellaVia.Core.Data.Migrations;

/// <summary>What the platform sync and the dashboard planner keep on the device.</summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260803000000_PlatformLink")]
public sealed class PlatformLink : Migration
{
    /// <summary>
    /// Each NOT NULL column added to an existing table carries a default, as SQLite requires.
    /// Existing products get an empty name and a price of '0.0', the decimal's TEXT form. Existing
    /// tasks get UserId 0, the value Session.UserId reports while nobody is signed in, so they sit
    /// on no signed-in user's planner. DeviceSettings keys its rows by the text Key alone.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        ALTER TABLE Products ADD COLUMN CategoryId INTEGER NULL;
        ALTER TABLE Products ADD COLUMN Name TEXT NOT NULL DEFAULT '';
        ALTER TABLE Products ADD COLUMN NameEn TEXT NULL;
        ALTER TABLE Products ADD COLUMN Number TEXT NULL;
        ALTER TABLE Products ADD COLUMN Price TEXT NOT NULL DEFAULT '0.0';
        CREATE TABLE ProductUnits (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, ProductId INTEGER NOT NULL, Name TEXT NOT NULL,
            NameEn TEXT NULL, Number TEXT NULL, Price TEXT NOT NULL);
        CREATE INDEX IX_ProductUnits_ProductId ON ProductUnits (ProductId);
        CREATE TABLE Categories (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, StoreId INTEGER NOT NULL, Name TEXT NOT NULL, NameEn TEXT NULL);
        CREATE TABLE Customers (
            Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, StoreId INTEGER NOT NULL, Name TEXT NOT NULL,
            Phone TEXT NOT NULL, Balance TEXT NOT NULL, Points INTEGER NOT NULL);
        ALTER TABLE PosTasks ADD COLUMN UserId INTEGER NOT NULL DEFAULT 0;
        ALTER TABLE PosTasks ADD COLUMN DoneOn TEXT NULL;
        ALTER TABLE PosTasks ADD COLUMN CustomerId INTEGER NULL;
        CREATE TABLE DeviceSettings (Key TEXT NOT NULL PRIMARY KEY, Value TEXT NOT NULL);
        """);
}
