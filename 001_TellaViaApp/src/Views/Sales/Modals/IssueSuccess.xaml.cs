/*
 * Shows the result of issuing an invoice (success, pending sync or failure) and lets the operator
 * pick template, language, paper, printer and copies, then preview, print, save a PDF or email it.
 * The constructor fills the option controls from saved print preferences. ShowAsync either prints
 * silently without showing anything or opens the control in a modal shell, whose Loaded handler
 * builds the preview through ReloadAsync and may auto-print once. Option changes rewrite and
 * persist the preferences, and template, language or paper changes rebuild the preview. Two flags
 * coordinate everything: _initializing suppresses change handlers while code sets controls itself,
 * and _busy blocks every action during loading, printing or network calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TellaVia.App.Controls;
using TellaVia.App.Localization;
using TellaVia.App.Printing;
using TellaVia.Core.Api;
using TellaVia.Core.Auth;
using TellaVia.Core.Printing;
using TellaVia.Core.Sales;
using System.Net.Mail;

namespace TellaVia.App.Views.Sales.Modals;

/// <summary>Invoice issue result: real or flagged preview, edited print options, then A4/thermal print or preview.</summary>
public partial class IssueSuccess : UserControl
{
    /// <summary>
    /// Raised only by Close_Click when not busy; ShowAsync connects it to closing the shell.
    /// </summary>
    public event EventHandler? CloseRequested;
    private IssuedDocument _invoice;
    private readonly PrintRepository _repository;
    private PrintPreferences _preferences;
    private InvoicePrintEnvelope? _document;
    /// <summary>
    /// Set through Busy, which also refreshes button states and stops the host modal from being
    /// dismissed while work runs.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// _autoAttempted limits automatic printing to one attempt, and _drawerRequested opens the cash
    /// drawer at most once per control. _initializing starts true so selection events raised during
    /// construction are ignored.
    /// </summary>
    private bool _autoAttempted, _drawerRequested, _initializing = true;
    /// <summary>
    /// In preview mode the document is built locally, and print, PDF and email stay disabled.
    /// Preferences are updated in memory but never saved.
    /// </summary>
    private readonly bool _automatic, _preview;
    /// <summary>
    /// Assigned only when the loaded document is paged A4; thermal layouts use PreviewViewer
    /// instead.
    /// </summary>
    private DocumentPaginator? _paginator;
    /// <summary>
    /// Stays null during ShowAsync's silent print attempt, so that attempt neither toggles
    /// dismissibility nor shows the "sent" toast.
    /// </summary>
    private ModalShell? _host;
    /// <summary>
    /// Preview mode ignores the stored per-kind defaults and uses previewType with the current UI
    /// language instead.
    /// </summary>
    public IssueSuccess(IssuedDocument invoice, bool automatic = false, bool preview = false, int previewType = 1)
    {
        InitializeComponent();
        _invoice = invoice;
        _automatic = automatic;
        _preview = preview;
        _repository = InvoiceDocuments.Repository();
        _preferences = _repository.Preferences();
        var roleLanguage = InvoicePrintOptions.Resolve(_preferences, invoice.Kind);
        var type = preview ? previewType : roleLanguage.TemplateType;
        var language = preview ? L.Instance.Language : roleLanguage.Language;
        TemplateCombo.ItemsSource = InvoiceTemplates.All.Where(t => InvoiceTemplates.Allowed(t.Type, invoice.Kind))
            .Select(t => new PrintTemplateChoice(t.Type, t.Name(L.Instance.Language))).ToArray();
        TemplateCombo.SelectedValue = type;
        LanguageCombo.SelectedValue = language;
        // Template 1 is thermal and keeps the saved 58 or 80 mm roll width; any other template
        // forces "A4" and locks the paper choice.
        PaperCombo.SelectedValue = type == 1 ? _preferences.WidthMm == 58 ? "58" : "80" : "A4";
        PaperCombo.IsEnabled = type == 1;
        CopiesCombo.ItemsSource = Enumerable.Range(1, 5);
        // Clamped to the 1–5 list, so a stored value of 8 shows as 5.
        CopiesCombo.SelectedItem = Math.Clamp(_preferences.Copies, 1, 5);
        // Direct printing is stored as the inverse of ShowSuccess, and both checkboxes start
        // unchecked in preview.
        DirectPrintCheck.IsChecked = !preview && !_preferences.ShowSuccess;
        AutoPrintCheck.IsChecked = !preview && _preferences.AutoPrint;
        // UpdatePrinters must run before UpdatePrintOptions, which reads the printer selected
        // here.
        UpdatePrinters(); UpdatePrintOptions(); Header();
        PreviewHost.SizeChanged += (_, _) => FitPreview();
        _initializing = false;
        Loaded += async (_, _) =>
        {
            // After a failed silent print the preview is already loaded; reloading it would clear
            // the print error in Feedback.
            if (!_autoAttempted || _document is null) await ReloadAsync();
            // After ShowAsync's silent attempt has failed, _autoAttempted is already set, so the
            // modal does not print a second time.
            if (_automatic && !_preview && !_autoAttempted && _preferences.AutoPrint)
            {
                _autoAttempted = true;
                await PrintNowAsync();
            }
        };
    }

    /// <summary>Shows the issue modal if the operator enabled it or printing needs attention; otherwise prints automatically when allowed.</summary>
    public static async Task ShowAsync(IssuedDocument invoice, bool automatic = false, Action? afterClose = null)
    {
        var content = new IssueSuccess(invoice, automatic);
        // Silent path: an automatic issue, modal disabled, and a successful invoice. With
        // auto-print off it finishes immediately. If printing is impossible or fails, it falls
        // through and shows the modal, which then displays the error.
        if (automatic && !content._preferences.ShowSuccess && invoice.Successful)
        {
            if (!content._preferences.AutoPrint) { afterClose?.Invoke(); return; }
            if (invoice.CanPrint)
            {
                content._autoAttempted = true;
                await content.ReloadAsync();
                if (await content.PrintNowAsync()) { afterClose?.Invoke(); return; }
            }
        }
        var shell = new ModalShell { TitleKey = "print.issue_title", Content = content, Size = ModalSize.Full,
            ScrollContent = false, BodyPadding = new Thickness(22) };
        // Assigned only after the silent attempt, so only modal-hosted prints toggle
        // dismissibility and show notifications.
        content._host = shell;
        content.CloseRequested += (_, _) => shell.Close();
        shell.Closed += (_, _) => afterClose?.Invoke();
        ModalService.Open(shell);
    }

    /// <summary>
    /// Fallbacks when nothing is selected: template 1, language "ar", width 80 (A4 also maps to 80
    /// here) and one copy.
    /// </summary>
    private int Type => TemplateCombo.SelectedValue is int value ? value : 1;
    private string DocumentLanguage => (LanguageCombo.SelectedValue as string) ?? "ar";
    private int PaperWidth => PaperCombo.SelectedValue as string == "58" ? 58 : 80;
    private int Copies => CopiesCombo.SelectedItem is int count ? count : 1;
    private InvoicePrinterChoice? Target => PrinterCombo.SelectedItem as InvoicePrinterChoice;

    private void Header()
    {
        // Three outcomes: synced is success; successful but not yet synced is pending; otherwise
        // failed. The same split picks the colours and icon below.
        Heading.Text = L.Instance[_invoice.SyncState == "synced" ? "print.issue_success" : _invoice.Successful ? "print.issue_pending" : "print.issue_failed"];
        var (inkRole, iconRole, glyphRole) = _invoice.SyncState == "synced"
            ? ("Brush.SuccessInk", "Brush.SuccessSoft", "Icon.Check")
            : _invoice.Successful ? ("Brush.WarnInk", "Brush.WarnSoft", "Icon.Sync") : ("Brush.DangerInk", "Brush.DangerSoft", "Icon.Close");
        Heading.SetResourceReference(TextBlock.ForegroundProperty, inkRole);
        StatusIcon.SetResourceReference(Border.BackgroundProperty, iconRole);
        StatusGlyph.SetResourceReference(System.Windows.Shapes.Path.StrokeProperty, inkRole);
        StatusGlyph.Data = (System.Windows.Media.Geometry)FindResource(glyphRole);
        NumberText.Text = _invoice.Number;
        // Uses invariant N2, so 1234.5 shows as "1,234.50"; an unknown amount shows a dash.
        AmountText.Text = _invoice.AmountKnown ? _invoice.Total.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) : "—";
        MethodText.Text = L.Instance[_invoice.PaymentMethod switch
        {
            (int)PaymentMethod.Card => "sales.pay_network",
            (int)PaymentMethod.Mixed => "sales.pay_split",
            (int)PaymentMethod.Transfer => "sales.transfer",
            (int)PaymentMethod.Online => "print.online_payment",
            _ => "sales.pay_cash"
        }];
        // Non-taxable kinds override the payment method with a dash.
        if (!InvoiceKind.IsTaxable(_invoice.Kind)) MethodText.Text = "—";
        var signature = L.Instance[_invoice.SignatureState switch
        {
            "signed" => "print.signed",
            "server" => "print.server_qr",
            "unsigned" => "zatca.unsigned_status",
            "not_required" => "print.no_signature",
            _ => "print.sign_pending"
        }];
        StateText.Text = (_invoice.Successful
            ? L.Instance[_invoice.SyncState == "synced" ? "print.synced" : "print.queued"]
            : L.Instance["print.issue_failed_hint"]) + "  ·  " + signature;
        if (!_invoice.Successful) Feedback.Text = _invoice.Error ?? L.Instance["print.issue_failed_hint"];
    }

    private void UpdatePrinters()
    {
        // Keeps the current printer across list rebuilds, falling back to the saved id when
        // nothing is selected yet.
        var id = Target?.Id ?? _preferences.PrinterId;
        var printers = InvoicePrintOptions.Printers(Type, PaperWidth);
        PrinterCombo.ItemsSource = printers;
        PrinterCombo.SelectedValue = InvoicePrintOptions.SelectPrinter(printers, id);
    }
    private async Task ReloadAsync()
    {
        if (_busy) return;
        // Without a printable invoice no preview is built; the reason is shown in both the loading
        // area and the feedback line.
        if (!_invoice.CanPrint)
        {
            Feedback.Text = _invoice.Successful ? L.Instance["print.promo_pending"] : _invoice.Error ?? L.Instance["print.issue_failed_hint"];
            LoadingText.Text = Feedback.Text;
            Buttons();
            return;
        }
        Busy(true);
        LoadingText.Visibility = Visibility.Visible;
        LoadingText.Text = L.Instance["print.loading"];
        try
        {
            _document = _preview
                ? InvoiceDocuments.BuildLocal(_invoice, Type, DocumentLanguage, PaperWidth)
                : await InvoiceDocuments.LoadAsync(_invoice, Type, DocumentLanguage, PaperWidth);
            // Once the server copy exists, its amount and number replace the local values and the
            // header is redrawn with them.
            if (_invoice.SyncState == "synced" && _document.Invoice.Id > 0)
            {
                _invoice = _invoice with { Total = _document.Invoice.Amount, Number = _document.Invoice.Number, AmountKnown = true };
                Header();
            }
            var flow = InvoiceFlow.Build(_document.Document);
            // Paged or roll layout is decided by the document's own "paper" value, not by the
            // paper combo.
            var isPaged = PrintDocuments.Text(_document.Document, "paper") == "a4";
            A4Scroll.Visibility = PageNavigation.Visibility = isPaged ? Visibility.Visible : Visibility.Collapsed;
            PaperFrame.Visibility = isPaged ? Visibility.Collapsed : Visibility.Visible;
            if (isPaged)
            {
                _paginator = ((IDocumentPaginatorSource)flow).DocumentPaginator;
                // Computing the page count up front lets PageLabel and NextPage_Click read a final
                // PageCount.
                _paginator.ComputePageCount();
                A4Page.DocumentPaginator = _paginator;
                A4Page.PageNumber = 0;
                PageLabel();
            }
            else PreviewViewer.Document = flow;
            FitPreview();
            LoadingText.Visibility = Visibility.Collapsed;
            Feedback.Text = _document.UsingCachedSettings ? L.Instance["print.cached_settings"] : "";
            // The missing-printer note is appended on its own line after any cached-settings
            // notice.
            if (Target == null) Feedback.Text += (Feedback.Text.Length > 0 ? "\n" : "") + L.Instance["print.no_printer"];
        }
        catch (Exception ex)
        {
            _document = null; App.Log("PrintPreview", ex);
            LoadingText.Text = L.Instance["print.preview_error"];
            // InvalidDataException messages are shown as is; other failures show the generic
            // preview error and are logged.
            Feedback.Text = ex is InvalidDataException ? ex.Message : L.Instance["print.preview_error"];
        }
        finally { Busy(false); }
    }

    /// <summary>
    /// PageNumber is zero-based, so page 0 of 3 reads "1 / 3".
    /// </summary>
    private void PageLabel() => PageCaption.Text = $"{A4Page.PageNumber + 1} / {_paginator?.PageCount ?? 1}";
    private void PreviousPage_Click(object sender, RoutedEventArgs e) { A4Page.PageNumber = Math.Max(0, A4Page.PageNumber - 1); PageLabel(); }
    /// <summary>
    /// Clamped to the last page index; with no paginator this stays on page 0.
    /// </summary>
    private void NextPage_Click(object sender, RoutedEventArgs e) { A4Page.PageNumber = Math.Min((_paginator?.PageCount ?? 1) - 1, A4Page.PageNumber + 1); PageLabel(); }
    private void FitPreview()
    {
        var document = PreviewViewer.Document;
        if (document == null || PreviewHost.ActualWidth <= 40) return;
        // Fits the roll page to the host width minus 40 px, as a percent limited to 35–100. For
        // example, a 340 px host and a 600 px page give (300 / 600) × 100 = 50.
        double zoom = Math.Clamp((PreviewHost.ActualWidth - 40) / document.PageWidth * 100, 35, 100);
        PreviewViewer.Zoom = zoom;
        PreviewViewer.Width = document.PageWidth * zoom / 100 + SystemParameters.VerticalScrollBarWidth + 8;
    }
    private void Buttons()
    {
        // PDF and email need a synced invoice because they address the server copy by ServerKey;
        // printing only needs a loaded document and a printer.
        PrintButton.IsEnabled = !_busy && _document != null && Target != null && _invoice.CanPrint && !_preview;
        PdfButton.IsEnabled = EmailButton.IsEnabled = !_busy && _document != null && _invoice.SyncState == "synced" && !_preview;
        RetryButton.IsEnabled = NewSaleButton.IsEnabled = !_busy;
        OptionsPanel.IsEnabled = !_busy;
        // Retry appears whenever the invoice is unsynced or the preview failed to load.
        RetryButton.Visibility = !_busy && (_invoice.SyncState != "synced" || _document is null)
            ? Visibility.Visible : Visibility.Collapsed;
    }
    private void Busy(bool value) { _busy = value; if (_host != null) _host.Dismissible = !value; Buttons(); }

    /// <summary>Prints using the committed options (template from the prompt, printer/copies remembered). Returns success.</summary>
    private async Task<bool> PrintNowAsync()
    {
        if (_busy || _preview || _document == null || !_invoice.CanPrint) return false;
        var target = Target;
        if (target == null) { Feedback.Text = L.Instance["print.no_printer"]; return false; }
        Busy(true);
        try
        {
            // The drawer is requested only on automatic prints of cash or mixed payments, and only
            // once.
            var openDrawer = _automatic && !_drawerRequested && _invoice.PaymentMethod is (int)PaymentMethod.Cash or (int)PaymentMethod.Mixed;
            if (openDrawer) _drawerRequested = true;
            var result = await InvoicePrintQueue.SendAsync(_invoice, _document, target.Printer, Copies, openDrawer);
            // Error text preference: the localized ErrorKey, then the raw Error, then the generic
            // preview error.
            Feedback.Text = result.Ok ? "" : result.ErrorKey is null ? result.Error ?? L.Instance["print.preview_error"]
                : L.Instance[result.ErrorKey];
            if (result.Ok && _host != null) Notify.Success(L.Instance["print.sent"]);
            return result.Ok;
        }
        catch (Exception ex) { App.Log("InvoicePrint", ex); Feedback.Text = L.Instance["print.preview_error"]; return false; }
        finally { Busy(false); }
    }
    private async void Print_Click(object sender, RoutedEventArgs e) => await PrintNowAsync();
    /// <summary>
    /// Handles template, language, paper and printer changes. _initializing is raised so the paper
    /// and printer updates made here do not re-enter this handler. It is lowered again before
    /// SavePreferences, which toggles the flag itself.
    /// </summary>
    private async void Choice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing || !IsLoaded || _busy) return;
        _initializing = true;
        if (sender == TemplateCombo)
        {
            // Switching templates resets thermal paper to 80 mm rather than keeping a saved 58.
            PaperCombo.SelectedValue = Type == 1 ? "80" : "A4";
            PaperCombo.IsEnabled = Type == 1;
        }
        UpdatePrinters();
        _initializing = false;
        SavePreferences();
        await ReloadAsync();
    }

    /// <summary>
    /// Copies changes are saved without rebuilding the preview.
    /// </summary>
    private void Preference_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_initializing) return;
        SavePreferences();
        Buttons();
    }

    private void Preference_Checked(object sender, RoutedEventArgs e)
    {
        if (_initializing) return;
        _initializing = true;
        // Keeps direct printing dependent on auto-print: checking direct also checks auto, and
        // unchecking auto also unchecks direct.
        if (sender == DirectPrintCheck && DirectPrintCheck.IsChecked == true) AutoPrintCheck.IsChecked = true;
        if (sender == AutoPrintCheck && AutoPrintCheck.IsChecked != true) DirectPrintCheck.IsChecked = false;
        _initializing = false;
        SavePreferences();
        Buttons();
    }

    private void UpdatePrintOptions()
    {
        var hasPrinter = Target != null;
        DirectPrintCheck.IsEnabled = hasPrinter;
        PrintOptionsHint.Text = L.Instance[hasPrinter ? "print.direct_hint" : "print.direct_printer_hint"];
    }

    private void SavePreferences()
    {
        // Direct printing without a printer or without auto-print is reverted with a hint rather
        // than saved.
        if (DirectPrintCheck.IsChecked == true && (Target is null || AutoPrintCheck.IsChecked != true))
        {
            _initializing = true;
            DirectPrintCheck.IsChecked = false;
            _initializing = false;
            Feedback.Text = L.Instance["print.skip_hint"];
        }
        // ShowSuccess is stored as the inverse of direct printing, and printer id 0 is stored when
        // none is selected.
        _preferences = new PrintPreferences(Type, DocumentLanguage, PaperWidth, Target?.Id ?? 0,
            Copies, DirectPrintCheck.IsChecked != true, AutoPrintCheck.IsChecked == true);
        UpdatePrintOptions();
        if (_preview) return;
        try { _repository.SavePreferences(_preferences); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { App.Log("PrintPreferences", ex); Feedback.Text = ex.Message; }
    }
    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Only an unsynced invoice with a local id is pushed again. Afterwards the local record is
        // re-read, keeping the old one if none is found. The preview is reloaded in every case.
        if (_invoice.SyncState != "synced" && !string.IsNullOrEmpty(_invoice.LocalUuid) && !_preview)
        {
            var user = Session.Current();
            if (user is null || string.IsNullOrEmpty(user.ApiToken)) { Feedback.Text = L.Instance["print.network_needed"]; return; }
            Busy(true);
            try
            {
                using var api = new AlvirelApi { Token = user.ApiToken };
                await new InvoiceService(api).FlushOneAsync(_invoice.LocalUuid, user);
                _invoice = IssuedDocument.FromLocal(_invoice.LocalUuid) ?? _invoice;
                Header();
            }
            catch (Exception ex) { App.Log("PrintRetry", ex); Feedback.Text = ex.Message; }
            finally { Busy(false); }
        }
        await ReloadAsync();
    }

    private async void Pdf_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _preview) return;
        var user = Session.Current();
        if (user is null || string.IsNullOrEmpty(user.ApiToken)) { Feedback.Text = L.Instance["print.network_needed"]; return; }
        // Characters that are invalid in file names become '_'. On Windows, number "A/7" gives
        // "invoice-A_7.pdf".
        string fileName = "invoice-" + string.Concat(_invoice.Number.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".pdf";
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = fileName, Filter = "PDF (*.pdf)|*.pdf", DefaultExt = ".pdf" };
        if (dialog.ShowDialog() != true) return;
        Busy(true);
        try
        {
            using var api = new AlvirelApi { Token = user.ApiToken };
            var result = await api.PrintPdfAsync(_invoice.ServerKey, Type, DocumentLanguage, PaperWidth);
            if (!result.Ok || result.Data is null) { Feedback.Text = result.BestError; return; }
            // The file is written only after a successful response that carries data; otherwise
            // the API's error is shown.
            await File.WriteAllBytesAsync(dialog.FileName, result.Data);
            Feedback.Text = "";
            Notify.Success(L.Instance["print.pdf_saved"]);
        }
        catch (Exception ex) { App.Log("PrintPdf", ex); Feedback.Text = ex.Message; }
        finally { Busy(false); }
    }

    private async void Email_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _preview) return;
        var user = Session.Current();
        if (user is null || string.IsNullOrEmpty(user.ApiToken)) { Feedback.Text = L.Instance["print.network_needed"]; return; }
        var email = EmailInput.Text.Trim();
        // The address is trimmed and checked with MailAddress.TryCreate before any request is
        // sent.
        if (!MailAddress.TryCreate(email, out _)) { Feedback.Text = L.Instance["print.email_invalid"]; return; }
        Busy(true);
        try
        {
            using var api = new AlvirelApi { Token = user.ApiToken };
            var result = await api.PrintEmailAsync(_invoice.ServerKey, Type, DocumentLanguage, PaperWidth, email);
            Feedback.Text = result.Ok ? "" : result.BestError;
            if (result.Ok) Notify.Success(L.Instance["print.email_queued"]);
        }
        catch (Exception ex) { App.Log("PrintEmail", ex); Feedback.Text = ex.Message; }
        finally { Busy(false); }
    }

    /// <summary>
    /// Closing is ignored while busy, which matches the host being non-dismissible then.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) { if (!_busy) CloseRequested?.Invoke(this, EventArgs.Empty); }
}
