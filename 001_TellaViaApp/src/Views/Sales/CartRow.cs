using System.Windows.Media;
using TellaVia.App.Localization;

namespace TellaVia.App.Views.Sales;

// One priced receipt line, fully pre-formatted for display — the tile metrics the returns/void picker
// shows (total / rate / tax) are the same ones an immutable PricedCart carries, so the picker reads the
// settled receipt instead of recomputing or reaching into a live Cart. Not the live Cart.Line.
public sealed class PricedRow
{
    /// <summary>
    /// Every text field defaults to an empty string rather than null, so bindings never see null
    /// from an unset row.
    /// </summary>
    public string Key { get; init; } = "";
    public string Index { get; init; } = "";
    public string Number { get; init; } = "";
    public string Display { get; init; } = "";
    public string Unit { get; init; } = "";
    public string QtyText { get; init; } = "";
    public string UnitNetText { get; init; } = "";
    public string RateText { get; init; } = "";
    public string TaxText { get; init; } = "";
    public string NetText { get; init; } = "";
    public string TotalText { get; init; } = "";
    public string Note { get; init; } = "";
    /// <summary>
    /// An empty string means no note. Note defaults to empty, so an unset row reads as having none.
    /// </summary>
    public bool HasNote => Note.Length > 0;
    // False for the deposit / Peça label lines — the per-item note tile flips to disabled for those
    // (the tile itself stays enabled; NoteLine no-ops there).
    public bool CanNote { get; init; }
    /// <summary>
    /// The caption follows Note. An empty note asks to add one, any other text asks to edit it. The
    /// text is looked up in L.Instance on each read.
    /// </summary>
    public string NoteAction => L.Instance[HasNote ? "sales.note_edit" : "sales.item_note"];
}

// One cart line, pre-formatted for the restyled bottom-right panel (the Figma receipt). The panel draws
// the name, an inline quantity pill, the line total and an inline discard — so this row carries exactly
// the text/state those controls display; nothing else (totals/discount footer and the hold/cancel/pay bar
// live elsewhere, see SaleScreen.xaml).
public sealed class CartRow
{
    public string Key { get; init; } = "";
    public string Display { get; init; } = "";
    // Up-to-two-character line tag (digits for products, main-name initials for Peça lines) — no photo from it.
    public string Initial { get; init; } = "";
    // Cheap pre-decode thumbnail when the line's product has a picture (untracked names, like the deposit
    // line, have none) — the shared line delegate's photo column. Live view only; priced receipt rows carry none.
    public ImageSource? Photo { get; init; }
    // Two-decimal line quantity (no "x" — the pill supplies the ×).
    public string QtyText { get; init; } = "";
    public string TotalText { get; init; } = "";
    public string Note { get; init; } = "";
    /// <summary>
    /// The same empty-means-no-note rule as PricedRow, so the two row kinds agree on note state.
    /// </summary>
    public bool HasNote => Note.Length > 0;
    // False for the deposit line and the Peça label/amount lines — those are edited via their dedicated
    // (× / Peça) controls, so their per-item note tile is disabled rather than a dead-button no-op.
    public bool CanNote { get; init; }
    /// <summary>
    /// This is set only at construction. Nothing here reads it.
    /// </summary>
    public bool IsManual { get; init; }
    /// <summary>
    /// The caption is picked the same way as PricedRow.NoteAction, so the receipt and the cart show
    /// the same wording.
    /// </summary>
    public string NoteAction => L.Instance[HasNote ? "sales.note_edit" : "sales.item_note"];
}
