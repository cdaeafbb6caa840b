using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TellaVia.Core.Data.Migrations;

/// <summary>The quantity on hand that the catalogue sync brings, for the product tiles.</summary>
[DbContext(typeof(PosDbContext))]
[Migration("20260808000000_ProductStock")]
public sealed class ProductStock : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.Sql("""
        ALTER TABLE Products ADD COLUMN Stock TEXT NULL;
        """);
}
