using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TellaVia.App.Localization;
using TellaVia.Core.Data.Entities;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;

namespace TellaVia.App.Views.Settings;

/// <summary>A printer choice in the editor's picker; <see cref="ToString"/> is what the
/// combo shows.</summary>
public sealed class RoleOption
{
    public long Id { get; init; }
    public string Label { get; init; } = "";

    public override string ToString() => Label;
}

/// <summary>
/// Membership + routing rules for one kitchen section: a name, exactly one printer, and a
/// set of product categories. A category already owned by ANOTHER section is disabled here.
/// </summary>
public partial class KitchenSectionEditor : UserControl
{
    private readonly long _id;

    private readonly List<KitchenCategoryOption> _categories;

    public KitchenSectionEditor(KitchenSection? section, IReadOnlyList<KitchenSection> all,
        IReadOnlyList<Printer> printers)
    {
        InitializeComponent();
        // A new section uses id 0 so every existing section counts as "other" when finding
        // category owners.
        _id = section?.Id ?? 0;

        NameBox.Text = section?.Name ?? "";

        var printerOptions = printers.Select(p => new RoleOption { Id = p.Id, Label = p.Name }).ToList();
        PrinterCombo.ItemsSource = printerOptions;
        // Falls back to the first printer when the section is new or its printer is no longer
        // listed; stays unselected only when there are no printers.
        PrinterCombo.SelectedItem = printerOptions.FirstOrDefault(o => o.Id == section?.PrinterId)
                                    ?? printerOptions.FirstOrDefault();

        // Category → owning section (other than this one), so taken categories show who has them.
        var owners = all.Where(s => s.Id != _id)
            .SelectMany(s => s.CategoryIds.Select(c => (CategoryId: c, s.Name)))
            .GroupBy(x => x.CategoryId)
            .ToDictionary(g => g.Key, g => g.First().Name);
        // For a new section nothing is preselected.
        var chosen = section?.CategoryIds.ToHashSet() ?? new HashSet<long>();
        _categories = CatalogService.Categories().Select(c =>
        {
            // Arabic always shows the base name; otherwise the English name is used unless it is
            // blank.
            string name = L.Instance.IsArabic || string.IsNullOrWhiteSpace(c.NameEn) ? c.Name : c.NameEn;
            // When two other sections claim the same category, the first one listed is named as
            // owner.
            bool taken = owners.TryGetValue(c.Id, out string? owner);
            return new KitchenCategoryOption
            {
                Id = c.Id,
                Label = taken ? L.Instance.T("kitchen.category_taken",
                    ("category", name), ("section", owner!)) : name,
                Selected = !taken && chosen.Contains(c.Id),
                Available = !taken,
            };
        }).ToList();
        CategoryList.ItemsSource = _categories;
        NoCategories.Visibility = _categories.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public TextBox FirstField => NameBox;

    /// <summary>The edited section, or null when something is missing for the name to be
    /// meaningful: an empty name, no printer to print through, or nothing routed to it.</summary>
    public KitchenSection? Validate()
    {
        string name = NameBox.Text.Trim();
        // No selection maps to 0, which fails the printer check below.
        long printerId = (PrinterCombo.SelectedItem as RoleOption)?.Id ?? 0;
        var categoryIds = _categories.Where(c => c.Selected && c.Available).Select(c => c.Id).ToList();
        // Checks run in order and only the first failure is reported: name, then printer, then
        // categories.
        string? error = name.Length == 0 ? "kitchen.error_name"
            : printerId <= 0 ? "kitchen.error_printer"
            : categoryIds.Count == 0 ? "kitchen.error_categories"
            : null;
        ErrorText.Text = error is null ? "" : L.Instance[error];
        ErrorText.Visibility = error is null ? Visibility.Collapsed : Visibility.Visible;
        // Keeps the original id, so 0 still marks a section not yet saved.
        return error is null ? new KitchenSection(_id, name, printerId, categoryIds) : null;
    }
}
