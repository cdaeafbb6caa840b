using Velopack.Exceptions;

namespace TellaVia.Core.Updates;

/// <summary>Where an update stands on this till.</summary>
public enum UpdatePhase
{
    /// <summary>This copy is not updated (it was not installed).</summary>
    Off,
    Idle,
    Checking,
    Downloading,
    /// <summary>Downloaded and staged; applied when the till restarts for it.</summary>
    Ready,
    Failed,
    /// <summary>The download did not match the feed's checksum and was thrown away.</summary>
    Rejected,
}

/// <param name="Progress">The download's percent.</param>
/// <param name="LastCheck">When the feed was last asked, in UTC.</param>
/// <param name="Error">Why the last check failed.</param>
public sealed record UpdateState(UpdatePhase Phase, string? TargetVersion, string? Notes, int Progress, DateTime? LastCheck,
    string? Error);

/// <summary>
/// Checks the feed for a newer version of the till, downloads it and stages it where the
/// updater (and the reporter's pending check) finds it. One check runs at a time.
/// </summary>
public sealed class UpdateService
{
    private readonly VelopackUpdateEngine _engine;
    private readonly string _feed;
    private readonly string _location;
    private int _checking;

    public UpdateService(VelopackUpdateEngine engine, string feed, string location)
    {
        _engine = engine;
        _feed = feed;
        _location = location;
        // An update staged before a restart is still ready.
        var staged = engine.Manager(feed, location).UpdatePendingRestart;
        State = staged is null
            ? new UpdateState(UpdatePhase.Idle, null, null, 0, null, null)
            : new UpdateState(UpdatePhase.Ready, staged.Version.ToString(), staged.NotesMarkdown, 100, null, null);
    }

    public UpdateState State { get; private set; }

    /// <summary>The release channel this copy follows; null is the default one.</summary>
    public string? Channel => _engine.Channel;

    /// <summary>Raised on every change of <see cref="State"/>, from whatever thread made it.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Asks the feed once; a check asked for while one runs does nothing.</summary>
    public async Task CheckOnceAsync()
    {
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        var checkedAt = DateTime.UtcNow;
        try
        {
            Set(State with { Phase = UpdatePhase.Checking });
            var manager = _engine.Manager(_feed, _location);
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update is null)
            {
                Set(new UpdateState(UpdatePhase.Idle, null, null, 0, checkedAt, null));
                return;
            }
            var target = update.TargetFullRelease;
            var version = target.Version.ToString();
            Set(new UpdateState(UpdatePhase.Downloading, version, target.NotesMarkdown, 0, checkedAt, null));
            await manager.DownloadUpdatesAsync(update, percent => Set(State with { Progress = percent })).ConfigureAwait(false);
            Set(new UpdateState(UpdatePhase.Ready, version, target.NotesMarkdown, 100, checkedAt, null));
        }
        catch (Exception ex) when (ex is ChecksumFailedException || ex.InnerException is ChecksumFailedException)
        {
            Set(new UpdateState(UpdatePhase.Rejected, State.TargetVersion, null, 0, checkedAt, ex.Message));
        }
        catch (Exception ex)
        {
            Set(new UpdateState(UpdatePhase.Failed, null, null, 0, checkedAt, ex.Message));
        }
        finally
        {
            Volatile.Write(ref _checking, 0);
        }
    }

    /// <summary>Exits the till, applies the staged update and starts the new version.</summary>
    public void ApplyAndRestart()
    {
        var manager = _engine.Manager(_feed, _location);
        manager.ApplyUpdatesAndRestart(manager.UpdatePendingRestart);
    }

    private void Set(UpdateState state)
    {
        State = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}
