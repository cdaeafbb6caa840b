using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using TellaVia.Core.Auth;
using TellaVia.Core.Data;

// The data folder is read once per process, so tests share it and take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TellaVia.Tests;

/// <summary>Points this test process at a data folder of its own and hands out fresh databases.</summary>
internal static class TestData
{
    /// <summary>Settings are read once, so they are set before any test touches Core.</summary>
    [ModuleInitializer]
    internal static void PointAtThisMachine()
    {
        Environment.SetEnvironmentVariable("TELLAVIA_DATA",
            Path.Combine(Path.GetTempPath(), "tellavia-tests-" + Environment.ProcessId));
        // A free port for the platform stand-in, which tests start when they need it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Environment.SetEnvironmentVariable("TELLAVIA_PLATFORM_URL", "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port);
    }

    /// <summary>Empties the data folder and migrates a new database, as the App does at its first start.</summary>
    public static PosDbContext Fresh()
    {
        Session.SignOut();
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(PosDatabase.Directory)) Directory.Delete(PosDatabase.Directory, true);
        var db = PosDatabase.Open();
        db.Database.Migrate();
        return db;
    }
}
