using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Data;

// The data folder is read once per process, so tests share it and take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TellaVia.Tests;

/// <summary>Points this test process at a data folder of its own and hands out fresh databases.</summary>
internal static class TestData
{
    [ModuleInitializer]
    internal static void UseTempFolder() => Environment.SetEnvironmentVariable("TELLAVIA_DATA",
        Path.Combine(Path.GetTempPath(), "tellavia-tests-" + Environment.ProcessId));

    /// <summary>Empties the data folder and migrates a new database, as the App does at its first start.</summary>
    public static PosDbContext Fresh()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(PosDatabase.Directory)) Directory.Delete(PosDatabase.Directory, true);
        var db = PosDatabase.Open();
        db.Database.Migrate();
        return db;
    }
}
