using TellaVia.Core.Data;
using TellaVia.Core.Zatca.Api;

namespace TellaVia.Core.Zatca;

/// <summary>What one drain of a binding did.</summary>
/// <param name="Reported">Taken by ZATCA, with or without warnings.</param>
/// <param name="Failed">Rejected by ZATCA; sending them again would not help.</param>
/// <param name="Deferred">Not answered or refused for now; retried in a later round.</param>
/// <param name="Overdue">Still unreported past the window ZATCA allows.</param>
public sealed record DrainResult(int Reported, int Failed, int Deferred, int Overdue);

/// <summary>Sends the invoices a ZATCA binding signed and records each answer on the invoice.</summary>
public sealed class ZatcaReporter(PosDbContext db, ZatcaApiClient client)
{
    /// <summary>ZATCA wants a simplified invoice reported within 24 hours of its issue.</summary>
    public static readonly TimeSpan ReportingWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// Sends every invoice the binding signed and has not reported, oldest first, except those
    /// deferred to a later time. Each answer is saved before the next call, so a round that dies
    /// keeps what it learnt.
    /// </summary>
    public async Task<DrainResult> DrainAsync(long egsId, string csid, string secret)
    {
        var now = DateTime.UtcNow;
        var due = db.Invoices
            .Where(i => i.EgsId == egsId && i.ZatcaStatus == "pending"
                && (i.ZatcaNextAttemptAt == null || i.ZatcaNextAttemptAt <= now))
            .OrderBy(i => i.IssuedAt)
            .ToList();
        int reported = 0, failed = 0, deferred = 0;
        foreach (var invoice in due)
        {
            var result = await client.ReportAsync(csid, secret, invoice.InvoiceHash ?? "",
                invoice.ZatcaUuid ?? "", invoice.SignedXml ?? "").ConfigureAwait(false);
            invoice.ZatcaAttempts++;
            invoice.ZatcaError = result.Messages.Count > 0 ? string.Join("; ", result.Messages) : null;
            switch (result.Outcome)
            {
                case ReportingOutcome.Reported:
                    invoice.ZatcaStatus = "reported";
                    invoice.ZatcaNextAttemptAt = null;
                    reported++;
                    break;
                case ReportingOutcome.Rejected:
                    invoice.ZatcaStatus = "failed";
                    invoice.ZatcaNextAttemptAt = null;
                    failed++;
                    break;
                default:
                    invoice.ZatcaNextAttemptAt = now + Backoff(invoice.ZatcaAttempts);
                    deferred++;
                    break;
            }
            await db.SaveChangesAsync().ConfigureAwait(false);
            // A refused credential or a gateway that is down would refuse the rest as well, so
            // they wait for the next round instead of each costing a call.
            if (result.Outcome is ReportingOutcome.Unauthorized or ReportingOutcome.Transient) break;
        }
        var cutoff = now - ReportingWindow;
        var overdue = db.Invoices.Count(i => i.EgsId == egsId && i.ZatcaStatus == "pending" && i.IssuedAt < cutoff);
        return new DrainResult(reported, failed, deferred, overdue);
    }

    /// <summary>5, 10, 20 and 40 minutes after the first failures, then hourly.</summary>
    private static TimeSpan Backoff(int attempts) =>
        TimeSpan.FromMinutes(Math.Min(60, 5 * Math.Pow(2, attempts - 1)));
}
