namespace TellaVia.Core.Printing;

/// <summary>A column of a receipt's item table. The first is what an unknown column reads as.</summary>
public enum ReceiptColumn
{
    Total,
    RowNumber,
    Sku,
    Product,
    Unit,
    Quantity,
    Price,
    Discount,
    Net,
    Rate,
    Tax,
}

/// <summary>A column and its share of the width (0: what the others leave); Strong prints it bold.</summary>
public sealed record ReceiptColumnSpec(ReceiptColumn Key, double WidthPercent, bool Strong);

/// <summary>A label and value under the title; Ltr keeps the value left to right (numbers, phones).</summary>
public sealed class ReceiptRow
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Ltr { get; set; }
}

/// <summary>An item row: one cell per column, and a line under the name (a note).</summary>
public sealed class ReceiptLine
{
    public IReadOnlyList<string> Cells { get; set; } = [];
    public string SubText { get; set; } = "";
}

public sealed class ReceiptTotal
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>Everything a receipt shows, formatted, for the receipt view and the print document.</summary>
public sealed class ReceiptModel
{
    public string Language { get; set; } = "ar";
    public string StoreName { get; set; } = "";
    public IReadOnlyList<string> MetaLines { get; set; } = [];
    /// <summary>Null prints the default title.</summary>
    public string? Title { get; set; }
    public string? OrderNumber { get; set; }
    public string? OrderLabel { get; set; }
    public string? OrderType { get; set; }
    public double LogoWidth { get; set; }
    public double LogoHeight { get; set; }
    public double SignatureHeight { get; set; }
    public double StampHeight { get; set; }
    public string? LogoDataUri { get; set; }
    public IReadOnlyList<ReceiptRow> InvoiceRows { get; set; } = [];
    public IReadOnlyList<ReceiptRow> CustomerRows { get; set; } = [];
    public IReadOnlyList<ReceiptColumnSpec> Columns { get; set; } = [];
    public IReadOnlyList<string> ColumnLabels { get; set; } = [];
    public IReadOnlyList<ReceiptLine> Lines { get; set; } = [];
    public IReadOnlyList<ReceiptTotal> Totals { get; set; } = [];
    /// <summary>ZATCA's QR payload, from which a QR is drawn.</summary>
    public string? QrPayload { get; set; }
    /// <summary>A QR picture made elsewhere; it wins over the payload.</summary>
    public string? QrDataUri { get; set; }
    /// <summary>The QR's size; 0 leaves it to the tax phase and the paper.</summary>
    public double QrSizeMm { get; set; }
    public string? SignatureDataUri { get; set; }
    public string? StampDataUri { get; set; }
    /// <summary>Code 128 modules of the invoice number; true is a bar.</summary>
    public bool[]? Barcode { get; set; }
    public string? BarcodeCaption { get; set; }
    public string? Notes { get; set; }
    public string? Footer { get; set; }
    /// <summary>The printable width in device-independent units.</summary>
    public double ContentWidth { get; set; }
}
