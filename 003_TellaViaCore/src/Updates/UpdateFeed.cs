using TellaVia.Core.Data;
using Velopack.Locators;

namespace TellaVia.Core.Updates;

/// <summary>Where this device looks for updates and where it stages the one it downloads.</summary>
public static class UpdateFeed
{
    /// <summary>The platform's feed; TELLAVIA_UPDATE_FEED (a URL or a folder) replaces it.</summary>
    private static readonly string Feed =
        Environment.GetEnvironmentVariable("TELLAVIA_UPDATE_FEED") is { Length: > 0 } feed
            ? feed
            : "https://platform.example/updates";

    /// <summary>
    /// The feed of this device. <paramref name="location"/> is where a downloaded update waits to
    /// be applied: an installed copy's own packages folder, which its updater applies from, or
    /// the data folder for a copy that was not installed.
    /// </summary>
    public static string ForThisDevice(out string location)
    {
        location = VelopackLocator.CreateDefaultForPlatform().PackagesDir is { Length: > 0 } packages
            ? packages
            : Path.Combine(PosDatabase.Directory, "updates");
        return Feed;
    }
}
