/*
 * Checks the update flow. A local feed folder publishes one release, and UpdateService checks it
 * through a Velopack engine fixed at version 1.0.0 on the stable channel. The check then downloads
 * and stages a newer package, or ends idle, failed or rejected. Each test resets the data folder
 * so that the feed and staging folders start empty. The phases a check passes through are recorded
 * from StateChanged.
 */
using System.Security.Cryptography;
using TellaVia.Core.Data;
using TellaVia.Core.Updates;

namespace TellaVia.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// Shared by the tests; PendingVersion on it reads what is staged in a given folder.
    /// </summary>
    private static readonly VelopackUpdateEngine Engine = new("1.0.0", "stable");

    /// <summary>A feed folder offering one full release, as a release build publishes it.</summary>
    private static string Feed(string version, bool corrupt = false)
    {
        var feed = Path.Combine(PosDatabase.Directory, "feed");
        // The staged package's bytes are hashed into the release entry, and its file name must
        // match the name in the entry.
        ReporterTests.StagePackage(feed, version);
        var package = File.ReadAllBytes(Path.Combine(feed, $"TellaVia-{version}-full.nupkg"));
        // With corrupt set, both digests keep their length but no longer match the package, so the
        // download fails verification.
        string Sum(byte[] hash) => corrupt ? new string('0', hash.Length * 2) : Convert.ToHexString(hash);
        // The feed file's name carries the engine's stable channel.
        File.WriteAllText(Path.Combine(feed, "releases.stable.json"), $$"""
            {"Assets":[{"PackageId":"TellaVia","Version":"{{version}}","Type":"Full",
            "FileName":"TellaVia-{{version}}-full.nupkg","SHA1":"{{Sum(SHA1.HashData(package))}}",
            "SHA256":"{{Sum(SHA256.HashData(package))}}","Size":{{package.Length}},
            "NotesMarkdown":"Faster printing"}]}
            """);
        return feed;
    }

    private static (UpdateService Service, List<UpdatePhase> Phases) Service(string feed, string location)
    {
        var service = new UpdateService(Engine, feed, location);
        var phases = new List<UpdatePhase>();
        service.StateChanged += (_, _) =>
        {
            // Only changes of phase are kept, so repeated events within one phase add nothing.
            if (phases.LastOrDefault() != service.State.Phase) phases.Add(service.State.Phase);
        };
        return (service, phases);
    }

    [Fact]
    public async Task A_newer_version_is_downloaded_and_staged_where_the_reporter_sees_it_pending()
    {
        TestData.Fresh().Dispose();
        var location = Path.Combine(PosDatabase.Directory, "updates");
        var feed = Feed("2.1.0");
        var (service, phases) = Service(feed, location);
        Assert.Null(Engine.PendingVersion(location));

        // One check runs the whole path from checking through download to staging.
        await service.CheckOnceAsync();

        Assert.Equal([UpdatePhase.Checking, UpdatePhase.Downloading, UpdatePhase.Ready], phases);
        Assert.Equal(("2.1.0", "Faster printing", 100), (service.State.TargetVersion, service.State.Notes, service.State.Progress));
        // The update is staged on disk, so it outlives the service.
        Assert.Equal("2.1.0", Engine.PendingVersion(location));
        // A service made after a restart finds the staged update ready.
        Assert.Equal(UpdatePhase.Ready, new UpdateService(Engine, feed, location).State.Phase);
    }

    [Fact]
    public async Task A_feed_with_nothing_newer_leaves_it_idle_with_the_time_of_the_check()
    {
        TestData.Fresh().Dispose();
        var (service, phases) = Service(Feed("1.0.0"), Path.Combine(PosDatabase.Directory, "updates"));
        await service.CheckOnceAsync();
        // The offered version equals the engine's own, so the check ends idle and records when it
        // ran.
        Assert.Equal([UpdatePhase.Checking, UpdatePhase.Idle], phases);
        Assert.InRange(service.State.LastCheck!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Fact]
    public async Task An_unreachable_feed_fails_the_check_and_a_corrupt_download_is_rejected()
    {
        TestData.Fresh().Dispose();
        var location = Path.Combine(PosDatabase.Directory, "updates");
        // Nothing listens on port 9 on loopback, so the check fails with an error.
        var (down, _) = Service("http://127.0.0.1:9/updates", location);
        await down.CheckOnceAsync();
        Assert.Equal(UpdatePhase.Failed, down.State.Phase);
        Assert.NotNull(down.State.Error);

        // This check uses the same staging folder, and the rejected package leaves nothing pending
        // there.
        var (corrupt, _) = Service(Feed("2.2.0", corrupt: true), location);
        await corrupt.CheckOnceAsync();
        Assert.Equal(UpdatePhase.Rejected, corrupt.State.Phase);
        Assert.Null(Engine.PendingVersion(location));
    }
}
