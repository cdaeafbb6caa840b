namespace TellaVia.Core.Printing;

/// <summary>How a print job ended. ErrorKey, when set, is a phrase key, preferred over Error.</summary>
public sealed class PrintOutcome
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public string? ErrorKey { get; set; }
}

/// <summary>
/// Print jobs one at a time, in the order they come, so two jobs never interleave on a printer.
/// A job runs where its caller is (the UI thread draws the visuals it prints).
/// </summary>
public sealed class PrintJobQueue
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<(string Key, long PrinterId)> _pending = [];

    /// <summary>A job is running or waiting.</summary>
    public bool IsBusy
    {
        get
        {
            lock (_pending) return _pending.Count > 0;
        }
    }

    /// <summary>
    /// Runs the job after those before it. The same document sent to the same printer while it
    /// is still waiting or printing is refused, so a second tap does not print it twice.
    /// </summary>
    public async Task<PrintOutcome> RunAsync(string jobKey, long printerId, Func<Task<PrintOutcome>> work)
    {
        lock (_pending)
        {
            if (!_pending.Add((jobKey, printerId))) return new PrintOutcome { ErrorKey = "print.already_queued" };
        }
        await _gate.WaitAsync();
        try
        {
            return await work();
        }
        finally
        {
            _gate.Release();
            lock (_pending) _pending.Remove((jobKey, printerId));
        }
    }
}
