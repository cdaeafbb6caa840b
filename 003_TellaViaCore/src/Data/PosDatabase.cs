using Microsoft.EntityFrameworkCore;

namespace TellaVia.Core.Data;

/// <summary>Where the till keeps its local SQLite database, and how it is opened.</summary>
public static class PosDatabase
{
    /// <summary>
    /// The data folder: the database, logs and caches. TELLAVIA_DATA points a test or a second
    /// till at a folder of its own; otherwise it is per machine, so every user of the till
    /// shares one database.
    /// </summary>
    public static string Directory { get; } =
        Environment.GetEnvironmentVariable("TELLAVIA_DATA") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "TellaVia");

    public static string FilePath { get; } = Path.Combine(Directory, "pos.db");

    /// <summary>
    /// Opens the database, creating an empty file when there is none. It does not migrate:
    /// that is the App's job at its start.
    /// </summary>
    public static PosDbContext Open()
    {
        System.IO.Directory.CreateDirectory(Directory);
        return new PosDbContext();
    }

    /// <summary>
    /// A LIKE pattern (escape character "\\") for text that holds the words, matching Latin letters in
    /// any case, as searches need.
    /// </summary>
    internal static string ContainsPattern(string text) =>
        "%" + text.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    /// <summary>
    /// Migrations applied to the database that this build does not know: a newer build has
    /// migrated it.
    /// </summary>
    public static IReadOnlyList<string> UnknownMigrations(PosDbContext db) =>
        db.Database.GetAppliedMigrations().Except(db.Database.GetMigrations()).ToList();
}
