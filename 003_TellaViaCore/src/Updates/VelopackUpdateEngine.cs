using System.Reflection;
using Velopack;
using Velopack.Locators;

namespace TellaVia.Core.Updates;

/// <summary>
/// Velopack, pointed at this copy of the till. Every manager it makes is handed its locator, so
/// no process has to run Velopack's start-up hook before asking about updates.
/// </summary>
public sealed class VelopackUpdateEngine
{
    private const string AppId = "TellaVia";

    /// <summary>The installer's own locator; null for a copy that was not installed.</summary>
    private readonly IVelopackLocator? _installed;
    private readonly string _version;

    public VelopackUpdateEngine(string currentVersion, string? channel)
    {
        _version = currentVersion;
        Channel = channel;
    }

    private VelopackUpdateEngine(IVelopackLocator installed)
        : this(installed.CurrentlyInstalledVersion!.ToString(), installed.Channel) => _installed = installed;

    /// <summary>The release channel this copy follows; null is the platform's default.</summary>
    public string? Channel { get; }

    /// <summary>
    /// The engine of the running copy. A copy that was not installed (a developer's build, the
    /// reporter run by hand) still answers, as its entry assembly's version.
    /// </summary>
    public static VelopackUpdateEngine ForThisDevice(out bool installed, out string? channel)
    {
        var locator = VelopackLocator.CreateDefaultForPlatform();
        installed = locator.CurrentlyInstalledVersion is not null;
        var engine = installed
            ? new VelopackUpdateEngine(locator)
            : new VelopackUpdateEngine(
                Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0", null);
        channel = engine.Channel;
        return engine;
    }

    /// <summary>A manager that reads <paramref name="feed"/> and stages into <paramref name="location"/>.</summary>
    public UpdateManager Manager(string feed, string location) => new(feed,
        new UpdateOptions { ExplicitChannel = Channel },
        _installed ?? new TestVelopackLocator(AppId, _version, location, null));

    /// <summary>The version of an update downloaded to <paramref name="location"/> and not yet applied, else null.</summary>
    public string? PendingVersion(string location) =>
        Manager(location, location).UpdatePendingRestart?.Version.ToString();
}
