using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;

namespace TellaVia.Tests;

public sealed class DatabaseTests
{
    [Fact]
    public void A_migrated_database_has_no_pending_or_unknown_migrations_and_every_table_reads()
    {
        using var db = TestData.Fresh();
        Assert.Empty(db.Database.GetPendingMigrations());
        Assert.Empty(PosDatabase.UnknownMigrations(db));
        // Reading every set selects every mapped column, so a column the migrations lack fails here.
        foreach (var set in typeof(PosDbContext).GetProperties().Where(p => p.PropertyType.Name == "DbSet`1"))
            Assert.Empty((IQueryable<object>)set.GetValue(db)!);
    }
}
