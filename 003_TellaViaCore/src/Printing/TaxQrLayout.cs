using System.Text.Json;

namespace TellaVia.Core.Printing;

/// <summary>How big ZATCA's QR prints: phase 2 codes carry the signature and need more room.</summary>
public static class TaxQrLayout
{
    /// <summary>
    /// The e-invoicing phase of a QR payload (base64 TLV): 2 when it carries the phase-2 tags
    /// (6 and up: hash, signature, key), 1 for the five seller and amount tags, 0 for none.
    /// </summary>
    public static int Phase(string? payload)
    {
        if (string.IsNullOrWhiteSpace(payload)) return 0;
        var tags = Zatca.TaxQr.Decode(payload).Keys;
        return tags.Any(tag => tag >= 6) ? 2 : 1;
    }

    /// <summary>The QR's side in millimetres for a phase on a receipt of the width, or on A4.</summary>
    public static double SizeMm(int phase, bool thermal, int widthMm) =>
        !thermal ? (phase == 2 ? 35 : 30)
        : widthMm == 58 ? (phase == 2 ? 30 : 24)
        : phase == 2 ? 38 : 30;

    /// <summary>The size a document asks for (qr.sizeMm), else what its phase and paper need.</summary>
    public static double SizeMm(JsonElement document)
    {
        var qr = PrintDocuments.Part(document, "qr");
        if (PrintDocuments.Part(qr, "sizeMm") is { ValueKind: JsonValueKind.Number } size && size.GetDouble() > 0)
            return size.GetDouble();
        var phase = PrintDocuments.Part(qr, "phase") is { ValueKind: JsonValueKind.Number } p ? p.GetInt32() : 1;
        var width = PrintDocuments.Part(document, "width_mm") is { ValueKind: JsonValueKind.Number } w ? w.GetInt32() : 80;
        return SizeMm(phase, PrintDocuments.Text(document, "paper") == "thermal", width);
    }

    /// <summary>
    /// Millimetres on the thermal head (8 dots a millimetre) as device-independent units at the
    /// print scale, no wider than <paramref name="maxWidth"/>.
    /// </summary>
    public static double ThermalDip(double mm, double printScale, double maxWidth) =>
        Math.Min(mm * 8 / printScale, maxWidth);
}
