/*
 * Records one captured amount from each of two local files, the working paper and the filed
 * declaration, and compares them. Choosing a file hashes it and stores its path, SHA-256 and size;
 * the user then types a locator, a version and the amount read there. Compare hashes each chosen
 * file again and passes the captured evidence, with the scope built from the profile, start month,
 * obligation, concept and currency, to WorkingPaperDeclarationComparison. Saving or exporting
 * requires both files and writes through the encrypted or the password store. Opening restores
 * every field but leaves both check boxes clear, and any action's expected failure appears in the
 * result box.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

/// <summary>
/// Documentary comparison of one captured amount: the working paper against the filed declaration,
/// each a local file with its locator, version and amount. Kept as .cfcomp (this Windows account)
/// or .cfcompb (password); it never verifies with SAT nor approves a tax figure.
/// </summary>
internal sealed class DocumentaryComparisonWindow : Window
{
    /// <summary>One side of the comparison: the observed file and what the user read in it.</summary>
    private sealed class Side(string caption)
    {
        internal readonly string Caption = caption;
        /// <summary>
        /// Null until a file is chosen or a capture is opened. Compare leaves a null side out, and
        /// Capture refuses to save while either side is null.
        /// </summary>
        internal LocalAccountingSource? Source;
        internal readonly TextBlock File = new() { Text = "Sin archivo elegido.", TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// The amount box holds at most 32 characters and is only text here; Captured parses it
        /// when comparing or saving.
        /// </summary>
        internal readonly TextBox Locator = new() { MaxLength = 240 }, Version = new() { MaxLength = 240 }, Amount = new() { MaxLength = 32 };
        /// <summary>
        /// Both boxes are cleared whenever Source is replaced, by Choose or by Open, so a
        /// confirmation never carries over to a different file.
        /// </summary>
        internal readonly CheckBox Confirmed = new() { Content = "Confirmé el importe contra esta fuente" }, Resolved = new() { Content = "Comprobé sus vínculos, fórmulas y dependencias de origen" };
    }

    /// <summary>
    /// Called with true when exporting and false when opening a portable backup;
    /// PortablePassword.Use receives it to obtain the secret passed to the portable store.
    /// </summary>
    private readonly Func<bool, char[]> password;
    /// <summary>
    /// Not readonly: Open replaces it with the capture's profile, which then drives the identity
    /// line, the month list, Scope and the suggested file name.
    /// </summary>
    private TaxpayerProfile profile;
    private readonly TextBlock identity = new() { FontSize = 16, Margin = new Thickness(0, 0, 0, 6) };
    /// <summary>
    /// The start-month items come from ShowProfile; the currency is limited to three codes, with
    /// the first selected by default.
    /// </summary>
    private readonly ComboBox startMonth = new(), currency = new() { ItemsSource = new[] { "MXN", "USD", "EUR" }, SelectedIndex = 0 };
    /// <summary>
    /// Upper-casing applies as the user types, so both codes reach Scope in capitals before being
    /// trimmed.
    /// </summary>
    private readonly TextBox obligation = new() { MaxLength = 64, CharacterCasing = CharacterCasing.Upper }, measure = new() { MaxLength = 64, CharacterCasing = CharacterCasing.Upper };
    private readonly Side paper = new("Papel de trabajo"), declaration = new("Declaración presentada");
    /// <summary>
    /// Shared by every action: comparison outcomes, save paths and all handled errors overwrite its
    /// text.
    /// </summary>
    private readonly TextBox result = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    internal DocumentaryComparisonWindow(TaxpayerProfile profile, Func<bool, char[]> password)
    {
        // An invalid profile stops construction with its own validation text as the exception
        // message, so no window is built for it.
        if (profile.Validate() is { } issue) throw new ArgumentException(issue);
        this.profile = profile; this.password = password;
        Title = "Comparación documental · papel de trabajo y declaración";
        AdaptiveWindowLayout.Configure(this, 760, 820, 480, 400);
        var panel = new StackPanel { Margin = new Thickness(20) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.White };
        // Adds a wrapped caption to the panel; the controls are stacked in the order of these
        // calls.
        void Text(string text) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 3) });
        panel.Children.Add(identity);
        Text("Compara un importe leído en tu papel de trabajo con el de la declaración presentada, cada uno en su archivo local. No consulta al SAT, no lee los archivos por ti ni aprueba cifras: sólo registra su huella y lo que capturas.");
        Text("Primer mes del intervalo"); panel.Children.Add(startMonth);
        Text("Obligación (código en mayúsculas, p. ej. ISR)"); panel.Children.Add(obligation);
        Text("Concepto comparado (código, p. ej. ISR_A_CARGO)"); panel.Children.Add(measure);
        Text("Moneda"); panel.Children.Add(currency);
        // The same block of controls is built for both sides; each button's lambda captures its
        // own side, so it fills only that half.
        foreach (var side in new[] { paper, declaration })
        {
            panel.Children.Add(new TextBlock { Text = side.Caption, FontSize = 15, Margin = new Thickness(0, 14, 0, 2) });
            panel.Children.Add(FiscalUi.Button("Elegir archivo…", () => Choose(side)));
            panel.Children.Add(side.File);
            Text("Ubicación del importe en el archivo (hoja y celda, página, renglón)"); panel.Children.Add(side.Locator);
            Text("Versión del documento"); panel.Children.Add(side.Version);
            Text("Importe capturado (punto decimal; vacío es faltante, no cero)"); panel.Children.Add(side.Amount);
            panel.Children.Add(side.Confirmed); panel.Children.Add(side.Resolved);
        }
        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        actions.Children.Add(FiscalUi.Button("Comparar", Compare));
        actions.Children.Add(FiscalUi.Button("Guardar captura cifrada (.cfcomp)…", SaveLocal));
        actions.Children.Add(FiscalUi.Button("Exportar respaldo portable (.cfcompb)…", ExportPortable));
        actions.Children.Add(FiscalUi.Button("Abrir captura (.cfcomp)…", () => Open(false)));
        actions.Children.Add(FiscalUi.Button("Abrir respaldo portable (.cfcompb)…", () => Open(true)));
        panel.Children.Add(actions);
        panel.Children.Add(result);
        Text("La captura guarda alcance, rutas, huellas, ubicaciones, versiones e importes; no guarda confirmaciones. Al abrirla confirma otra vez y compara: si un archivo cambió, la comparación lo señala.");
        // Fills the identity line and the month list, selecting month 1.
        ShowProfile(1);
    }

    private void ShowProfile(int month)
    {
        identity.Text = profile.Rfc + " · " + profile.Period;
        // The start month can be any month up to the profile's month: a profile month of 4 offers
        // 1, 2, 3 and 4.
        startMonth.ItemsSource = Enumerable.Range(1, profile.Month).ToArray();
        // A saved start month above the profile's month is clamped: a value of 6 with month 4
        // selects 4.
        startMonth.SelectedItem = Math.Clamp(month, 1, profile.Month);
    }

    /// <summary>Records the chosen file as it is now: local path, SHA-256 and size.</summary>
    private void Choose(Side side)
    {
        var dialog = new OpenFileDialog { Title = side.Caption, Filter = "Todos los archivos (*.*)|*.*", CheckFileExists = true };
        // A cancelled dialog leaves the side, its confirmations and the result text untouched.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The path that is hashed, shown and stored is the one
            // AccountingSourceInspector.LocalPath returns for the picked name.
            var full = AccountingSourceInspector.LocalPath(dialog.FileName);
            side.Source = new LocalAccountingSource(full, Hash(full, out var length), length, DateTimeOffset.UtcNow);
            side.File.Text = full + "\nSHA-256 " + side.Source.Sha256 + " · " + length + " bytes";
            // A newly chosen file invalidates both confirmations made for the previous one.
            side.Confirmed.IsChecked = false; side.Resolved.IsChecked = false;
        }
        catch (Exception ex) when (Expected(ex)) { result.Text = FiscalUi.Error(ex); }
    }

    private static string Hash(string path, out long length)
    {
        // This check runs before the file is opened, so a path it rejects is never read.
        AccountingSourceInspector.RequirePlainAncestors(path, true);
        // FileShare.Read lets other readers keep the file open but refuses writers while the hash
        // is computed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The size comes from the same stream that is hashed, so it describes the hashed content.
        length = stream.Length;
        // The hash is returned as 64 uppercase hexadecimal characters.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private AccountingComparisonScope Scope() =>
        new(profile, startMonth.SelectedItem as int? ?? 1, obligation.Text.Trim(), measure.Text.Trim(), currency.SelectedItem as string ?? "");

    private static CapturedAccountingAmount Captured(Side side)
    {
        decimal? amount = null;
        // Blank or whitespace-only text stays null, meaning a missing amount rather than zero.
        if (!string.IsNullOrWhiteSpace(side.Amount.Text))
        {
            // Only an optional sign and a decimal point are allowed, with invariant culture.
            // "-1234.50" parses to -1234.50, while "1,234.50", "$5" or "1e3" throw the
            // ArgumentException below.
            if (!decimal.TryParse(side.Amount.Text.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
                throw new ArgumentException("Importe de " + side.Caption.ToLowerInvariant() + " inválido: usa punto decimal sin comas ni símbolos.");
            amount = value;
        }
        // Callers guarantee Source is set: Compare skips sides without a file, and Capture rejects
        // them before this is reached.
        return new CapturedAccountingAmount(side.Source!, side.Locator.Text.Trim(), side.Version.Text.Trim(), amount);
    }

    /// <summary>
    /// Each chosen file is hashed again now, so a file changed since it was chosen shows as
    /// SourceChanged; a side without a file is left out and the comparison reports it missing.
    /// </summary>
    private void Compare()
    {
        try
        {
            var scope = Scope();
            var evidence = new List<AccountingAmountEvidence>();
            // Pairs each side with its role, so the working paper and the declaration can never be
            // swapped in the evidence.
            foreach (var (side, role) in new[] { (paper, AccountingEvidenceRole.WorkingPaper), (declaration, AccountingEvidenceRole.FiledDeclaration) })
                if (side.Source is not null)
                    evidence.Add(Captured(side).Evidence(role, scope, Hash(side.Source.Path, out _), side.Confirmed.IsChecked == true, side.Resolved.IsChecked != true));
            // The evidence list may hold zero, one or two items, depending on how many files were
            // chosen.
            var outcome = WorkingPaperDeclarationComparison.Compare(scope, evidence);
            result.Text = outcome.State + ": " + outcome.Message
                + (outcome.Difference is { } difference ? "\nDiferencia (declaración menos papel de trabajo): " + difference.ToString("0.00########", CultureInfo.InvariantCulture) + " " + scope.Currency : "")
                + "\nNo verificada con SAT; no lista para cálculo de impuestos. Regla " + AccountingComparisonResult.RuleVersion + ".";
        }
        catch (Exception ex) when (Expected(ex)) { result.Text = "No se comparó: " + FiscalUi.Error(ex); }
    }

    private SavedDocumentaryComparison Capture()
    {
        // Both files are required before saving, unlike Compare, which still runs with one side
        // missing.
        if (paper.Source is null || declaration.Source is null) throw new ArgumentException("Elige el archivo del papel de trabajo y el de la declaración.");
        // The first argument is stored as the capture's format number, and the time is taken in
        // UTC at capture.
        return new SavedDocumentaryComparison(1, Scope(), Captured(paper), Captured(declaration), DateTimeOffset.UtcNow);
    }

    private string SavePath(string filter, string extension) =>
        FiscalUi.NewCapturePath(this, "Nombre nuevo: no se sobrescriben capturas", filter, extension, "Comparacion_" + profile.Rfc + "_" + profile.Period);

    private void SaveLocal()
    {
        try
        {
            // The capture is built before asking for a path, so a missing file or a bad amount is
            // reported without opening a dialog.
            var capture = Capture();
            var path = SavePath("Comparación documental (*.cfcomp)|*.cfcomp", ".cfcomp");
            // An empty path means the save dialog was cancelled; nothing is written and the result
            // text is kept.
            if (path.Length == 0) return;
            new EncryptedDocumentaryComparisonStore().SaveNew(path, capture);
            result.Text = "Captura cifrada para esta cuenta de Windows: " + path;
        }
        catch (Exception ex) when (Expected(ex)) { result.Text = "No se guardó: " + FiscalUi.Error(ex); }
    }

    private void ExportPortable()
    {
        try
        {
            var capture = Capture();
            var path = SavePath("Respaldo documental (*.cfcompb)|*.cfcompb", ".cfcompb");
            if (path.Length == 0) return;
            // When Use returns false, the method returns silently and no success message is shown.
            if (!PortablePassword.Use(password, true, secret => new PortableDocumentaryComparisonStore().SaveNew(path, capture, secret))) return;
            result.Text = "Respaldo portable guardado con contraseña: " + path;
        }
        catch (Exception ex) when (Expected(ex)) { result.Text = "No se exportó: " + FiscalUi.Error(ex); }
    }

    /// <summary>Fills the window from a saved capture; confirmations are never restored.</summary>
    private void Open(bool portable)
    {
        var dialog = new OpenFileDialog { Filter = portable ? "Respaldo documental (*.cfcompb)|*.cfcompb" : "Comparación documental (*.cfcomp)|*.cfcomp", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // For a portable file, saved starts null and is assigned only inside the password
            // callback. The early return below prevents it from being read while still null.
            SavedDocumentaryComparison saved = portable ? null! : new EncryptedDocumentaryComparisonStore().Load(dialog.FileName);
            if (portable && !PortablePassword.Use(password, false, secret => saved = new PortableDocumentaryComparisonStore().Load(dialog.FileName, secret))) return;
            // The capture's profile replaces the window's own, and the start month is restored
            // within that profile's months.
            profile = saved.Scope.Profile; ShowProfile(saved.Scope.StartMonth);
            obligation.Text = saved.Scope.Obligation; measure.Text = saved.Scope.Measure; currency.SelectedItem = saved.Scope.Currency;
            foreach (var (side, captured) in new[] { (paper, saved.WorkingPaper), (declaration, saved.Declaration) })
            {
                side.Source = captured.Source;
                side.File.Text = captured.Source.Path + "\nSHA-256 " + captured.Source.Sha256 + " · " + captured.Source.Length + " bytes";
                side.Locator.Text = captured.Locator; side.Version.Text = captured.DocumentVersion;
                // Invariant formatting here matches the invariant parsing in Captured; a missing
                // amount comes back as blank text.
                side.Amount.Text = captured.Amount?.ToString(CultureInfo.InvariantCulture) ?? "";
                // Confirmations are not part of the capture, so both sides open unconfirmed and
                // must be checked again before a confirmed comparison.
                side.Confirmed.IsChecked = false; side.Resolved.IsChecked = false;
            }
            // The save time is shown in round-trip ("O") format.
            result.Text = $"Captura abierta (guardada UTC {saved.SavedUtc:O}). Confirma otra vez cada importe contra su fuente y compara.";
        }
        catch (CryptographicException ex) when (portable) { result.Text = "No se abrió: " + ex.Message; }
        catch (Exception ex) when (Expected(ex)) { result.Text = "No se abrió: " + FiscalUi.Error(ex); }
    }

    /// <summary>
    /// These are the exception kinds every action in the window reports in the result box; any
    /// other kind propagates out of the handler.
    /// </summary>
    private static bool Expected(Exception ex) => ex is IOException or InvalidDataException or UnauthorizedAccessException
        or CryptographicException or ArgumentException or FormatException or InvalidOperationException;
}
