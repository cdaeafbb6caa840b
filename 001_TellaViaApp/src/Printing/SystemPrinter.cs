/*
 * Enumerates local and connected print queues into SystemPrinter records, marking the default
 * queue and queues that look virtual by port, name or driver. The list is sorted with the default
 * first, then physical before virtual, then by name. A queue that throws is traced and skipped. A
 * failure of the enumeration as a whole is traced, and whatever was collected so far is returned.
 */
using System.Printing;

namespace TellaVia.App.Printing;

public sealed class SystemPrinter
{
    public required string Name { get; init; }
    public string? Port { get; init; }
    public string? Driver { get; init; }
    public bool IsDefault { get; init; }
    public bool Offline { get; init; }
    public bool IsVirtual { get; init; }
}

public static class SystemPrinters
{
    private static readonly string[] VirtualMarkers = {
        "pdf", "xps", "onenote", "fax", "print to", "microsoft print" };

    public static List<SystemPrinter> All()
    {
        var all = new List<SystemPrinter>();
        try
        {
            using var server = new LocalPrintServer();
            // The default name is read once up front. If it can't be read it is null, and no queue
            // gets IsDefault.
            var defaultName = SafeDefaultName(server);
            var queues = server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local,
                EnumeratedPrintQueueTypes.Connections
            });
            foreach (var q in queues)
            {
                try
                {
                    var name = q.FullName;
                    all.Add(new SystemPrinter
                    {
                        Name = name,
                        Port = q.QueuePort?.Name,
                        Driver = q.QueueDriver?.Name,
                        IsDefault = string.Equals(name, defaultName,
                            StringComparison.OrdinalIgnoreCase),
                        Offline = q.IsOffline,
                        IsVirtual = IsVirtual(name, q.QueuePort?.Name,
                            q.QueueDriver?.Name)
                    });
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(
                        "[printers] تخطّي طابعة: " + ex.Message);
                }
                finally
                {
                    // Disposing in finally releases each queue even when reading it failed and it
                    // was skipped.
                    q.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine(
                "[printers] تعذّر الاكتشاف: " + ex.Message);
        }

        // OrderByDescending on a bool puts true first, and ThenBy on IsVirtual puts false before
        // true. For example, a default PDF queue still leads, followed by physical queues and then
        // the other virtual ones.
        return all
            .OrderByDescending(p => p.IsDefault)
            .ThenBy(p => p.IsVirtual)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    private static string? SafeDefaultName(LocalPrintServer server)
    {
        try
        {
            using var def = server.DefaultPrintQueue;
            return def?.FullName;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool IsVirtual(string name, string? port, string? driver)
    {
        // A null port or driver concatenates as empty text, so the name alone is still searched.
        // The lower-cased text is compared ordinally against the lower-case markers.
        var haystack = (name + " " + port + " " + driver).ToLowerInvariant();
        if (port != null)
        {
            // These port prefixes mark a queue virtual on their own, compared case-insensitively
            // before any marker search.
            if (port.StartsWith("nul", StringComparison.OrdinalIgnoreCase) ||
                port.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase) ||
                port.StartsWith("SHRFAX", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return VirtualMarkers.Any(marker => haystack.Contains(marker,
            StringComparison.Ordinal));
    }
}
