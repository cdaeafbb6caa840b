namespace TellaVia.App.Views.Catalog;

/// <summary>One choice in the new-product form's category list — a zero `Id` is the first,
/// which keeps the product out of the tree instead of guessing one.</summary>
public sealed class NewProductCategory
{
    public long Id { get; init; }
    public string Label { get; init; } = "";

    /// <summary>
    /// Lets a list that shows the objects directly display the label.
    /// </summary>
    public override string ToString() => Label;
}
