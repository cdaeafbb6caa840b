/*
 * Builds the Sales options overlay: it loads the saved print preferences into the template,
 * language, paper, copies, printer and print-mode controls, and saves a new PrintPreferences
 * through the same repository. Show hosts the control in a ModalShell, which closes when Save or
 * Cancel raises CloseRequested. Every handler shares the _initializing flag, which is raised
 * around each programmatic change so the handlers that change fires return early instead of
 * recursing. A template or paper change rebuilds the printer list, and each settled change ends in
 * UpdateBehavior, which refreshes the print-mode rules and hints.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Printing;
using TellaVia.Core.Printing;

namespace TellaVia.App.Views.Sales.Modals;

/// <summary>Sales' overlaid options window: a left-rail list of sections with the active section displayed in a
/// shared content panel. It currently contains printing preferences; the list lets us add more sections without
/// creating more windows or separating these related preferences.</summary>
public partial class SalesOptions : UserControl
{
    /// <summary>
    /// Template type used as the fallback when nothing is selected, and the only type whose paper
    /// width can be edited.
    /// </summary>
    private const int ThermalTemplate = 1;

    private readonly PrintRepository _repository;
    private readonly PrintPreferences _saved;
    /// <summary>
    /// Starts true so handlers fired while the constructor fills the controls do nothing; it is
    /// cleared just before the first UpdateBehavior.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Last chosen thermal width in mm, kept while a non-thermal template shows A4 so that
    /// switching back restores it.
    /// </summary>
    private int _thermalWidth;

    public event EventHandler? CloseRequested;

    public SalesOptions()
    {
        InitializeComponent();
        _repository = InvoiceDocuments.Repository();
        _saved = InvoicePrintOptions.Resolve(_repository.Preferences(), ThermalTemplate);
        _thermalWidth = _saved.WidthMm;

        var printingSection = PrintingPanel;
        // Cleared so the panel is placed only through the section list; selecting index 0 below
        // hands it over through Section_Changed.
        SectionContent.Content = null;
        SectionList.ItemsSource = new[]
        {
            new OptionsSection("printing", L.Instance["sales.options_printing"], (Geometry)FindResource("Icon.Printer"), printingSection)
        };
        SectionList.SelectedIndex = 0;

        TemplateCombo.ItemsSource = InvoiceTemplates.All.Where(t => InvoiceTemplates.Allowed(t.Type, ThermalTemplate)).Select(t => new PrintTemplateChoice(t.Type, t.Name(L.Instance.Language))).ToArray();
        // The template must be selected before the paper box is set, because Type reads
        // TemplateCombo's value.
        TemplateCombo.SelectedValue = _saved.TemplateType;
        LanguageCombo.SelectedValue = _saved.Language;
        PaperCombo.SelectedValue = Type == ThermalTemplate ? _thermalWidth.ToString(CultureInfo.InvariantCulture) : "A4";
        PaperCombo.IsEnabled = Type == ThermalTemplate;
        CopiesCombo.ItemsSource = Enumerable.Range(1, 5);
        CopiesCombo.SelectedItem = _saved.Copies;
        AutoPrintCheck.IsChecked = _saved.AutoPrint;
        // ShowSuccess is stored as the inverse of direct printing, and direct printing implies
        // auto print, so an inconsistent saved pair is corrected on load.
        DirectPrintCheck.IsChecked = !_saved.ShowSuccess;
        if (DirectPrintCheck.IsChecked == true) AutoPrintCheck.IsChecked = true;
        // Runs after the paper box is set, because PaperWidth, which filters the printers, reads
        // it.
        UpdatePrinters();
        _initializing = false;
        UpdateBehavior();
    }

    /// <summary>Opens Sales' full-size options overlay without using a separate desktop window.</summary>
    public static void Show()
    {
        // Only file and permission failures are caught, which covers loading preferences in the
        // constructor; they are logged and reported in a message box, and the overlay is not
        // opened.
        try
        {
            var content = new SalesOptions();
            var shell = new ModalShell
            {
                TitleKey = "sales.options_title",
                Content = content,
                Size = ModalSize.Full,
                ScrollContent = false,
                BodyPadding = new Thickness(0),
                InitialFocus = content.TemplateCombo
            };
            content.CloseRequested += (_, _) => shell.Close();
            ModalService.Open(shell);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Log("SalesOptions", ex);
            MessageBox.Show(L.Instance["sales.options_load_error"], L.Instance["sales.options_title"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private sealed record OptionsSection(string Key, string Title, Geometry Icon, FrameworkElement Content);
    private int Type => TemplateCombo.SelectedValue is int value ? value : ThermalTemplate;
    /// <summary>
    /// For the thermal template the width is 58 only when the paper box holds "58", otherwise 80;
    /// for other templates the remembered thermal width is returned, so a saved 58 mm survives a
    /// switch to A4.
    /// </summary>
    private int PaperWidth => Type == ThermalTemplate ? PaperCombo.SelectedValue is "58" ? 58 : 80 : _thermalWidth;
    private InvoicePrinterChoice? Target => PrinterCombo.SelectedItem as InvoicePrinterChoice;

    private void Section_Changed(object sender, SelectionChangedEventArgs e) { if (SectionList.SelectedItem is OptionsSection section) SectionContent.Content = section.Content; }

    private void UpdatePrinters()
    {
        // Keeps the current printer when the list is rebuilt, falling back to the saved id on the
        // first call, when nothing is selected yet.
        var selected = Target?.Id ?? _saved.PrinterId;
        var printers = InvoicePrintOptions.Printers(Type, PaperWidth);
        PrinterCombo.ItemsSource = printers;
        PrinterCombo.SelectedValue = InvoicePrintOptions.SelectPrinter(printers, selected);
        PrinterHint.Text = L.Instance[printers.Count == 0 ? "sales.options_no_printer" : "sales.options_printer_hint"];
    }

    private void Choice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        _initializing = true;
        // A template change resets the paper box to the remembered thermal width or A4; any other
        // combo, while the template is thermal, records the chosen width.
        if (ReferenceEquals(sender, TemplateCombo))
        {
            PaperCombo.SelectedValue = Type == ThermalTemplate ? _thermalWidth.ToString(CultureInfo.InvariantCulture) : "A4";
            PaperCombo.IsEnabled = Type == ThermalTemplate;
        }
        else if (Type == ThermalTemplate) _thermalWidth = PaperWidth;
        // The printer list depends on both type and width, so it is rebuilt after either changes.
        UpdatePrinters();
        _initializing = false;
        UpdateBehavior();
    }

    private void Printer_Changed(object sender, SelectionChangedEventArgs e) { if (!_initializing) UpdateBehavior(); }

    private void Preference_Checked(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _initializing = true;
        // Direct printing requires auto print, and turning auto print off turns direct printing
        // off; the flag keeps these programmatic changes from re-entering this handler.
        if (ReferenceEquals(sender, DirectPrintCheck) && DirectPrintCheck.IsChecked == true) AutoPrintCheck.IsChecked = true;
        if (ReferenceEquals(sender, AutoPrintCheck) && AutoPrintCheck.IsChecked != true) DirectPrintCheck.IsChecked = false;
        _initializing = false;
        UpdateBehavior();
    }

    private void UpdateBehavior()
    {
        _initializing = true;
        // Direct printing needs a target printer, so it is disabled and unchecked when none is
        // selected.
        DirectPrintCheck.IsEnabled = Target != null;
        if (Target is null) DirectPrintCheck.IsChecked = false;
        _initializing = false;
        BehaviorHint.Text = L.Instance[Target is null ? "print.direct_printer_hint" : DirectPrintCheck.IsChecked == true ? "sales.options_direct_hint" : "sales.options_window_hint"];
        // Resetting the feedback line here clears any earlier error once the user changes
        // something.
        Feedback.Text = L.Instance["sales.options_save_hint"];
        Feedback.SetResourceReference(TextBlock.ForegroundProperty, "Brush.InkMuted");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Auto print without a printer is refused before anything is saved, and the error is shown
        // inline.
        if (AutoPrintCheck.IsChecked == true && Target is null)
        {
            Feedback.Text = L.Instance["sales.options_printer_required"];
            Feedback.SetResourceReference(TextBlock.ForegroundProperty, "Brush.DangerInk");
            PrinterCombo.Focus();
            return;
        }

        // Fallbacks are language "ar", printer id 0 when none is chosen, and one copy; ShowSuccess
        // is the inverse of direct printing.
        var preferences = new PrintPreferences(Type, LanguageCombo.SelectedValue as string ?? "ar", PaperWidth, Target?.Id ?? 0, CopiesCombo.SelectedItem is int copies ? copies : 1, DirectPrintCheck.IsChecked != true, AutoPrintCheck.IsChecked == true);
        try
        {
            _repository.SavePreferences(preferences);
            // The overlay closes only after a successful save; on a file or permission error it
            // stays open and shows the message.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            App.Log("SalesOptionsSave", ex);
            Feedback.Text = L.Instance["sales.options_save_error"];
            Feedback.SetResourceReference(TextBlock.ForegroundProperty, "Brush.DangerInk");
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
}
