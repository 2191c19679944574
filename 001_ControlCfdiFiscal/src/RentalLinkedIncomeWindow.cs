/*
 * Builds a rental-income estimate from the dossier's REP-linked sources and records PDF support
 * for manual PUE evidence, all from one window. The constructor takes two snapshots of the
 * dossier, the candidate selection and the PUE diagnostic, and then lays out the controls. These
 * snapshots, together with the row list, the last result and the last support observation, are the
 * state that every handler reads and changes. Any edit to rows, text boxes or confirmations clears
 * the result. Calculate must succeed before a save or export, and both check the result against
 * the dossier again. Open restores saved inputs only after checking them against the current
 * selection.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

/// <summary>
/// Rental income of the open dossier from selected REP-linked sources: the user picks candidates,
/// types each row's reviewed amounts, property and reason, and gets the monthly 35% estimate; the
/// inputs are kept as .cfrentasel (this Windows account) or .cfrentaselb (password). Below, a PDF
/// supporting a manual PUE evidence is fingerprinted and rechecked. The dossier is never changed.
/// </summary>
internal sealed class RentalLinkedIncomeWindow : Window
{
    private readonly Dossier dossier;
    /// <summary>
    /// This callback is never called directly; it goes to PortablePassword.Use with true when
    /// exporting and false when opening.
    /// </summary>
    private readonly Func<bool, char[]> password;
    /// <summary>
    /// These snapshots come from the constructor and are replaced only by Reread; rows point into
    /// the selection through DecisionId.
    /// </summary>
    private RentalLinkedIncomeSelection selection;
    private RentalPueDiagnosticSnapshot pue;
    /// <summary>
    /// Holds at most one row per DecisionId, because EditRow replaces an existing row instead of
    /// adding a second one.
    /// </summary>
    private readonly List<RentalLinkedIncomeRowInput> rows = [];
    /// <summary>
    /// Null whenever the inputs have changed since the last successful Calculate; Capture refuses
    /// to save while it is null.
    /// </summary>
    private RentalLinkedIncomeResult? result;
    /// <summary>
    /// The last recorded PDF fingerprint. It is cleared by Reread and by a failed observation, so
    /// CheckSupport never rechecks one taken against an older snapshot.
    /// </summary>
    private RentalPueSupportObservation? support;
    /// <summary>
    /// The candidates grid may grow to 180 pixels and the selected grid to 150; both are read-only
    /// and allow a single selected row.
    /// </summary>
    private readonly DataGrid candidates = Table(180), selected = Table(150);
    private readonly TextBlock notices = new() { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DimGray };
    /// <summary>
    /// Length limits on the free-text inputs: 32 characters for predial, 128 for the responsible
    /// person and 500 for the reason.
    /// </summary>
    private readonly TextBox predial = new() { MaxLength = 32 }, actor = new() { MaxLength = 128 }, reason = new() { MaxLength = 500 };
    private readonly CheckBox scopeReviewed = Check("Revisé que estas fuentes son arrendamiento de este RFC y periodo, con la opción del 35 %."),
        amountsReviewed = Check("Revisé cada importe contra su factura y su REP."),
        predialReviewed = Check("Revisé el predial del periodo, incluido el cero, sin repetirlo en otros meses.");
    private readonly TextBox statement = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly ComboBox evidence = new();
    private readonly TextBlock supportState = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkSlateBlue, Margin = new Thickness(0, 6, 0, 6) };

    /// <summary>
    /// Controls are added to one vertical panel in reading order. The change handlers are attached
    /// after the controls exist, and Fill runs last so the grids show the snapshots taken here.
    /// </summary>
    internal RentalLinkedIncomeWindow(Dossier dossier, Func<bool, char[]> password)
    {
        this.dossier = dossier; this.password = password;
        selection = RentalLinkedIncomePaper.Capture(dossier);
        pue = RentalPueDiagnostic.Capture(dossier);
        Title = "Arrendamiento · ingreso de fuentes seleccionadas · " + dossier.Profile.Rfc + " · " + dossier.Profile.Period;
        AdaptiveWindowLayout.Configure(this, 980, 860, 560, 420);
        var panel = new StackPanel { Margin = new Thickness(18) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.White };
        void Text(string text, double size = 13) => panel.Children.Add(new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 3) });
        void Add(UIElement element) => panel.Children.Add(element);
        Text("Fuentes REP vinculadas del expediente", 16);
        Text("Elige los cobros de arrendamiento y captura en cada fila los importes revisados de la factura, el inmueble y el motivo. Seleccionar todas no acredita el mes completo; ausencia no es cero.");
        Add(candidates); Add(notices);
        var rowActions = new WrapPanel();
        rowActions.Children.Add(FiscalUi.Button("Añadir o editar la fila de la fuente elegida…", EditRow));
        rowActions.Children.Add(FiscalUi.Button("Quitar la fila elegida", RemoveRow));
        rowActions.Children.Add(FiscalUi.Button("Volver a leer el expediente", Reread));
        Add(rowActions);
        Text("Filas seleccionadas"); Add(selected);
        Text("Predial revisado del periodo (MXN, punto decimal; 0 si no procede)"); Add(predial);
        Text("Responsable de la revisión"); Add(actor);
        Text("Motivo o fundamento"); Add(reason);
        Add(scopeReviewed); Add(amountsReviewed); Add(predialReviewed);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        actions.Children.Add(FiscalUi.Button("Calcular estimación", Calculate));
        actions.Children.Add(FiscalUi.Button("Guardar captura cifrada (.cfrentasel)…", SaveLocal));
        actions.Children.Add(FiscalUi.Button("Exportar respaldo portable (.cfrentaselb)…", ExportPortable));
        actions.Children.Add(FiscalUi.Button("Abrir captura (.cfrentasel)…", () => Open(false)));
        actions.Children.Add(FiscalUi.Button("Abrir respaldo portable (.cfrentaselb)…", () => Open(true)));
        Add(actions); Add(status); Add(statement);
        Text("La captura guarda fuentes, filas, predial, responsable y motivo; no guarda confirmaciones ni resultados. Sólo se abre sobre las mismas fuentes de este expediente.");
        Text("Soporte PDF de una evidencia manual PUE", 16);
        Text("Registra la huella de un PDF que respalda un cobro PUE capturado a mano. No se lee ni valida su contenido, no verifica el pago ni autoriza su uso en el cálculo.");
        Add(evidence);
        var supportActions = new WrapPanel();
        supportActions.Children.Add(FiscalUi.Button("Elegir PDF de soporte…", ObserveSupport));
        supportActions.Children.Add(FiscalUi.Button("Comprobar el soporte otra vez", CheckSupport));
        supportActions.Children.Add(FiscalUi.Button("Ver diagnóstico PUE", () => FiscalUi.Details(this, "Diagnóstico PUE", RentalPueDiagnostic.Describe(pue))));
        Add(supportActions); Add(supportState);
        // Typing in any box or toggling any confirmation withdraws the result, so confirming after
        // a calculation forces a new calculation before saving.
        foreach (var box in new[] { predial, actor, reason }) box.TextChanged += (_, _) => Invalidate();
        foreach (var box in new[] { scopeReviewed, amountsReviewed, predialReviewed }) { box.Checked += (_, _) => Invalidate(); box.Unchecked += (_, _) => Invalidate(); }
        Fill();
    }

    private static DataGrid Table(double maxHeight) => new() { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single, MaxHeight = maxHeight, MinHeight = 60, Margin = new Thickness(0, 4, 0, 4) };
    private static CheckBox Check(string text) => new() { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, Margin = new Thickness(0, 4, 0, 2) };

    private static void Columns(DataGrid grid, (string Header, string Path)[] columns)
    {
        foreach (var (header, path) in columns)
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path) { StringFormat = path == "PaymentDate" ? "yyyy-MM-dd" : null } });
    }

    /// <summary>Shows the current snapshot: candidates, selected rows and the PUE evidence entries.</summary>
    private void Fill()
    {
        // Columns are created on the first Fill only, so later calls from Reread rebind data
        // without duplicating columns.
        if (candidates.Columns.Count == 0)
        {
            Columns(candidates, [("Factura", "InvoiceUuid"), ("REP", "RepUuid"), ("Fecha de cobro", "PaymentDate"), ("Cobro documentado", "DocumentedAmount"), ("Subtotal", "InvoiceSubtotal"), ("IVA", "InvoiceVat"), ("ISR retenido", "InvoiceWithheldIsr"), ("IVA retenido", "InvoiceWithheldVat")]);
            Columns(selected, [("Factura", "Invoice"), ("Ingreso sin IVA", "IncomeWithoutVat"), ("IVA trasladado", "VatTransferred"), ("ISR retenido", "WithheldIsr"), ("IVA retenido", "VatWithheld"), ("Inmueble", "PropertyReference"), ("Motivo", "Reason")]);
        }
        candidates.ItemsSource = selection.Candidates;
        notices.Text = string.Join("\n", selection.Notices);
        ShowRows();
        // Each invoice's evidence entries become one flat list of options whose value is the
        // source identity that ObserveSupport matches on. Amounts use invariant two-decimal text,
        // so 1234.5 shows as "1234.50".
        evidence.ItemsSource = pue.Invoices.SelectMany(i => i.Evidence.Select(e => new FiscalUi.Option(e.SourceIdentity,
            $"Factura {i.InvoiceUuid} · evidencia {e.EvidenceId:D} · {e.DeclaredPaymentDate:yyyy-MM-dd} · {e.Amount.ToString("0.00", CultureInfo.InvariantCulture)} {e.Currency}"))).ToArray();
        // Preselects the first evidence entry, or none when the diagnostic has no manual evidence.
        evidence.SelectedIndex = evidence.Items.Count > 0 ? 0 : -1;
    }

    private void ShowRows()
    {
        // The grid gets a projected array, not the list itself, so every change to rows must go
        // through ShowRows to appear. The invoice column is null when no candidate has the row's
        // DecisionId.
        selected.ItemsSource = rows.Select(r => new { Invoice = selection.Candidates.FirstOrDefault(c => c.DecisionId == r.DecisionId)?.InvoiceUuid, r.IncomeWithoutVat, r.VatTransferred, r.WithheldIsr, r.VatWithheld, r.PropertyReference, r.Reason }).ToArray();
        Invalidate();
    }

    /// <summary>Any change withdraws the last result, so only a fresh calculation is saved.</summary>
    private void Invalidate()
    {
        result = null;
        statement.Text = "";
    }

    /// <summary>Reads the dossier again; rows of sources that are no longer candidates are dropped.</summary>
    private void Reread()
    {
        try
        {
            selection = RentalLinkedIncomePaper.Capture(dossier);
            pue = RentalPueDiagnostic.Capture(dossier);
            support = null; supportState.Text = "";
            // Keeps a row only when some refreshed candidate still has its DecisionId.
            rows.RemoveAll(r => selection.Candidates.All(c => c.DecisionId != r.DecisionId));
            Fill();
            status.Text = "Fuentes leídas de nuevo.";
        }
        catch (Exception ex) when (Expected(ex)) { status.Text = FiscalUi.Error(ex); }
    }

    /// <summary>The row is edited on a copy; the dialog writes it only when every field parses.</summary>
    private void EditRow()
    {
        if (candidates.SelectedItem is not RentalLinkedIncomeCandidate source) { status.Text = "Elige una fuente de la tabla."; return; }
        var index = rows.FindIndex(r => r.DecisionId == source.DecisionId);
        // A new row starts with zero amounts and empty property and reason, and is keyed by the
        // chosen candidate's DecisionId.
        var row = index >= 0 ? rows[index] with { } : new RentalLinkedIncomeRowInput(source.DecisionId, 0m, 0m, 0m, 0m, "", "");
        if (!FiscalUi.Edit(this, "Fila · factura " + source.InvoiceUuid, row,
            [nameof(row.IncomeWithoutVat), nameof(row.VatTransferred), nameof(row.WithheldIsr), nameof(row.VatWithheld), nameof(row.PropertyReference), nameof(row.Reason)], new(), null)) return;
        // Replacing in place keeps the row's position, so the grid index used by RemoveRow still
        // matches the list.
        if (index >= 0) rows[index] = row; else rows.Add(row);
        ShowRows();
    }

    private void RemoveRow()
    {
        // The table shows the rows in their list order, so its index is the row's index.
        if (selected.SelectedIndex < 0) { status.Text = "Elige una fila seleccionada."; return; }
        rows.RemoveAt(selected.SelectedIndex);
        ShowRows();
    }

    private void Calculate()
    {
        // Clearing first means a failed calculation leaves no earlier result that could still be
        // saved.
        Invalidate();
        try
        {
            // AllowDecimalPoint alone rejects signs, thousands separators and inner spaces:
            // "1250.50" parses, while "1,250.50" and "-5" are refused. Trim removes the outer
            // whitespace that this style would otherwise reject.
            if (!decimal.TryParse(predial.Text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var reviewedPredial))
                throw new ArgumentException("Captura el predial revisado con punto decimal; escribe 0 si no procede.");
            // An unchecked confirmation is passed as false, because the IsChecked == true
            // comparison also turns a null state into false.
            var calculated = RentalLinkedIncomePaper.Calculate(dossier, selection, rows, reviewedPredial, scopeReviewed.IsChecked == true,
                amountsReviewed.IsChecked == true, predialReviewed.IsChecked == true, actor.Text, reason.Text);
            result = calculated;
            statement.Text = calculated.Statement;
            status.Text = "Estimación lista: borrador para revisión, no declaración.";
        }
        catch (Exception ex) when (Expected(ex)) { status.Text = "No se calculó: " + FiscalUi.Error(ex); }
    }

    /// <summary>The result is checked against the dossier again before anything is written.</summary>
    private SavedRentalLinkedIncomeCapture Capture()
    {
        if (result is null) throw new ArgumentException("Calcula la estimación antes de guardar.");
        // Runs the revalidation before the file dialog opens, so a result that no longer matches
        // the dossier is never offered for saving.
        RentalLinkedIncomePaper.Revalidate(dossier, result);
        return EncryptedRentalLinkedIncomeStore.Capture(result, actor.Text, reason.Text);
    }

    /// <summary>
    /// The suggested name joins the dossier's RFC and period. An empty path means the user
    /// cancelled, and both callers then stop without writing.
    /// </summary>
    private string SavePath(string filter, string extension) =>
        FiscalUi.NewCapturePath(this, "Nombre nuevo: no se sobrescriben capturas", filter, extension, "Arrendamiento_fuentes_" + dossier.Profile.Rfc + "_" + dossier.Profile.Period);

    private void SaveLocal()
    {
        try
        {
            // Building the capture first makes a missing or stale result fail before the user is
            // asked for a path.
            var capture = Capture();
            var path = SavePath("Captura de fuentes seleccionadas (*.cfrentasel)|*.cfrentasel", EncryptedRentalLinkedIncomeStore.Extension);
            if (path.Length == 0) return;
            new EncryptedRentalLinkedIncomeStore().SaveNew(path, capture);
            status.Text = "Captura cifrada para esta cuenta de Windows: " + path;
        }
        catch (Exception ex) when (Expected(ex)) { status.Text = "No se guardó: " + FiscalUi.Error(ex); }
    }

    private void ExportPortable()
    {
        try
        {
            var capture = Capture();
            var path = SavePath("Respaldo de fuentes seleccionadas (*.cfrentaselb)|*.cfrentaselb", PortableRentalLinkedIncomeStore.Extension);
            if (path.Length == 0) return;
            // When PortablePassword.Use returns false the method ends quietly, with no status
            // message and no claim that anything was saved.
            if (!PortablePassword.Use(password, true, secret => new PortableRentalLinkedIncomeStore().SaveNew(path, capture, secret))) return;
            status.Text = "Respaldo portable guardado con contraseña: " + path;
        }
        catch (Exception ex) when (Expected(ex)) { status.Text = "No se exportó: " + FiscalUi.Error(ex); }
    }

    /// <summary>
    /// A capture opens only over the same sources of this dossier; its rows, predial, responsible
    /// and reason come back, never the confirmations.
    /// </summary>
    private void Open(bool portable)
    {
        var dialog = new OpenFileDialog { CheckFileExists = true, Filter = portable ? "Respaldo de fuentes seleccionadas (*.cfrentaselb)|*.cfrentaselb" : "Captura de fuentes seleccionadas (*.cfrentasel)|*.cfrentasel" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // For a portable backup, saved is assigned inside the password callback. The method
            // returns before the null placeholder is used whenever Use reports false.
            SavedRentalLinkedIncomeCapture saved = portable ? null! : new EncryptedRentalLinkedIncomeStore().Load(dialog.FileName);
            if (portable && !PortablePassword.Use(password, false, secret => saved = new PortableRentalLinkedIncomeStore().Load(dialog.FileName, secret))) return;
            // Validation happens before anything is replaced, so a file that does not match the
            // current sources leaves the window's inputs untouched.
            EncryptedRentalLinkedIncomeStore.ValidateAgainstSelection(saved, selection);
            rows.Clear(); rows.AddRange(saved.Rows);
            predial.Text = saved.ReviewedPredial.ToString("0.00", CultureInfo.InvariantCulture); actor.Text = saved.Actor; reason.Text = saved.Reason;
            // Confirmations are never restored, so the user must review and tick them again. The
            // text assignments above have already cleared any result.
            scopeReviewed.IsChecked = amountsReviewed.IsChecked = predialReviewed.IsChecked = false;
            ShowRows();
            status.Text = $"Captura abierta (guardada UTC {saved.SavedUtc:O}). Revisa, confirma y calcula de nuevo.";
        }
        catch (CryptographicException ex) when (portable) { status.Text = "No se abrió: " + ex.Message; }
        catch (Exception ex) when (Expected(ex)) { status.Text = "No se abrió: " + FiscalUi.Error(ex); }
    }

    /// <summary>
    /// The whole window is disabled while the asynchronous observation runs, so no other handler
    /// can change the snapshots during the await; finally enables it again on every path.
    /// </summary>
    private async void ObserveSupport()
    {
        // Only an option whose value is a RentalIncomeSourceIdentity can be observed; an empty or
        // different selection stops here.
        if (evidence.SelectedItem is not FiscalUi.Option { Value: RentalIncomeSourceIdentity identity }) { supportState.Text = "No hay evidencia manual PUE elegida."; return; }
        var dialog = new OpenFileDialog { Title = "PDF de soporte", Filter = "PDF (*.pdf)|*.pdf", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        IsEnabled = false;
        try
        {
            support = await RentalPueSupportFiles.ObserveAsync(dossier, identity, dialog.FileName, CancellationToken.None);
            supportState.Text = $"Soporte registrado: {support.File.Path}\nSHA-256 {support.File.Sha256} · {support.File.Length} bytes · XML {support.XmlSha256}\nContexto {support.ContextSha256}. Pago no verificado; no autoriza uso automático.";
        }
        catch (Exception ex) when (Expected(ex)) { support = null; supportState.Text = "No se registró el soporte: " + FiscalUi.Error(ex); }
        finally { IsEnabled = true; }
    }

    private async void CheckSupport()
    {
        if (support is null) { supportState.Text = "Primero elige un PDF de soporte."; return; }
        IsEnabled = false;
        try
        {
            // Success is reported with the UTC time returned by the check. An expected exception
            // leaves support in place, so the check can be run again.
            var checkedUtc = await RentalPueSupportFiles.ValidateCurrentAsync(dossier, support, CancellationToken.None);
            supportState.Text = $"Soporte sin cambios y expediente igual al comprobar (UTC {checkedUtc:O}): {support.File.Path}";
        }
        catch (Exception ex) when (Expected(ex)) { supportState.Text = "El soporte no se confirmó: " + FiscalUi.Error(ex); }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// The catch blocks filter on these types. Any other exception is not caught by these handlers
    /// and propagates out of them.
    /// </summary>
    private static bool Expected(Exception ex) => ex is IOException or InvalidDataException or UnauthorizedAccessException
        or CryptographicException or ArgumentException or FormatException or InvalidOperationException;
}
