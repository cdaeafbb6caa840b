/*
 * Shows whether kitchen printing is on and one row per section with its printer and category
 * names. Every change builds a new KitchenSettings from _settings, saves it and reloads the list
 * from storage. Edit runs KitchenSectionEditor in a modal and merges its result by id.
 */
using System.Windows;
using System.Windows.Controls;
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;

namespace TellaVia.App.Views.Settings;

/// <summary>Lists the till's kitchen sections and saves what <see cref="KitchenSectionEditor"/> returns.</summary>
public partial class KitchenSectionsView : UserControl
{
    /// <summary>
    /// Replaced by every Reload; each change copies the language and the other values it keeps from
    /// here.
    /// </summary>
    private KitchenSettings _settings = KitchenSettings.Current();

    /// <summary>
    /// Raised with the index of the breadcrumb that was clicked.
    /// </summary>
    public event EventHandler<int>? NavigateUp;

    public KitchenSectionsView()
    {
        InitializeComponent();
        Crumb.Navigated += (_, index) => NavigateUp?.Invoke(this, index);
        // Reloads on every showing, so changes made elsewhere appear.
        Loaded += (_, _) => Reload();
    }

    public void Reload()
    {
        Crumb.Set(L.Instance["nav.dashboard"], L.Instance["settings.index_title"], L.Instance["settings.kitchen_title"]);
        _settings = KitchenSettings.Current();
        EnabledCheck.IsChecked = _settings.Enabled;
        // A section whose printer is no longer listed shows "—".
        var printers = PrinterRepository.All().ToDictionary(p => p.Id, p => p.Name);
        var categories = CatalogService.Categories().ToDictionary(c => c.Id,
            c => L.Instance.IsArabic || string.IsNullOrWhiteSpace(c.NameEn) ? c.Name : c.NameEn);
        SectionList.ItemsSource = _settings.Sections.Select(s => new KitchenSectionRow
        {
            Id = s.Id,
            Name = s.Name,
            Printer = printers.GetValueOrDefault(s.PrinterId) ?? "—",
            Categories = string.Join(" · ", s.CategoryIds.Select(id => categories.GetValueOrDefault(id)).OfType<string>()),
        }).ToList();
    }

    /// <summary>
    /// Changes just the switch, keeping the language and sections.
    /// </summary>
    private void Enabled_Click(object sender, RoutedEventArgs e) =>
        Save(new KitchenSettings { Enabled = EnabledCheck.IsChecked == true, Language = _settings.Language, Sections = _settings.Sections });

    private void Add_Click(object sender, RoutedEventArgs e) => Edit(null);

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // An id no longer in the list passes null, as Add does.
        if (sender is Button { Tag: long id }) Edit(_settings.Sections.FirstOrDefault(s => s.Id == id));
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Removes the section with that id and saves the rest.
        if (sender is Button { Tag: long id })
            Save(new KitchenSettings { Enabled = _settings.Enabled, Language = _settings.Language,
                Sections = _settings.Sections.Where(s => s.Id != id).ToList() });
    }

    /// <summary>Opens the editor; a valid section replaces the one it edits, or joins the list with a new id.</summary>
    private void Edit(KitchenSection? section)
    {
        // Kitchen tickets print on receipt printers only.
        var printers = PrinterRepository.All().Where(p => p.IsActive && p.Paper is "58" or "80").ToList();
        // The editor gets every section as well as the one it edits.
        var editor = new KitchenSectionEditor(section, _settings.Sections, printers);
        var save = new Button { Content = L.Instance["sales.options_save"], Style = (Style)FindResource("Btn.Primary") };
        var shell = ModalService.Open(new ModalShell
        {
            Content = editor, TitleKey = "settings.kitchen_title", Size = ModalSize.Sm, Footer = save, InitialFocus = editor.FirstField,
        });
        save.Click += (_, _) =>
        {
            if (editor.Validate() is not { } edited) return;
            // Id 0 marks a new section, which takes the highest id plus one: ids 2 and 5 give 6,
            // an empty list gives 1.
            if (edited.Id == 0) edited = edited with { Id = _settings.Sections.Select(s => s.Id).DefaultIfEmpty().Max() + 1 };
            // Drops any section with the same id, adds the edited one and keeps the list in id
            // order.
            var sections = _settings.Sections.Where(s => s.Id != edited.Id).Append(edited).OrderBy(s => s.Id).ToList();
            shell.Close();
            Save(new KitchenSettings { Enabled = _settings.Enabled, Language = _settings.Language, Sections = sections });
        };
    }

    /// <summary>
    /// Saves, then reads the settings back through Reload, so _settings and the list match what was
    /// stored.
    /// </summary>
    private void Save(KitchenSettings settings)
    {
        KitchenSettings.Save(settings);
        Reload();
    }
}
