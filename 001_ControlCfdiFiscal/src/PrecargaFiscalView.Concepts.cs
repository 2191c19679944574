using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView
{
    /// <summary>
    /// One audit row for a whole document: counterparty, date, type and payment fields come from
    /// the document, the amount is given by the caller.
    /// </summary>
    private ConceptRow601 ConceptRow(PreDocument document, string concept, decimal? amount, string source)
    {
        var (person, relation) = Counterparty601(document);
        return new ConceptRow601(person, relation, document.Fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), document.Sentido, document.Tipo,
            concept, document.Moneda, amount, null, amount, document.Metodo, document.Forma, source, document.Archivo, document.Uuid);
    }

    /// <summary>
    /// A received PUE invoice paid in cash (form 01) inside the loaded period, the same test the IVA
    /// detail uses for its cash sources.
    /// </summary>
    private bool Cash601(PreDocument document) => data != null && document.Sentido == "Recibido" && document.Tipo == "I"
        && document.Metodo == "PUE" && document.Forma == "01" && data.Dossier.Profile.Contains(document.Fecha);

    /// <summary>
    /// Opens the concept of an edit key such as "IVA.Output" with its advanced rows shown; the
    /// concept's editor takes the focus once the rows are rebuilt.
    /// </summary>
    private void OpenConcept601(string? concept)
    {
        if (string.IsNullOrEmpty(concept)) return;
        var code = concept.Split('.')[0];
        editFocusKey = Manual601(concept) ? concept : null;
        editFocusCaret = int.MaxValue;
        expandedConcepts.Add(code);
        Open601Details(code);
        if (advancedConcept != null) advancedConcept.IsExpanded = true;
    }

    /// <summary>
    /// The original figure behind an editable concept. The monthly income row shows the effective
    /// month, so its original is the XML month; every other row already shows its original.
    /// </summary>
    private decimal? Original601(string key, decimal? amount) =>
        key == "ISR.MonthIncome" && data != null && ContextMatches() ? Precarga601GuidedIncome.XmlMonth(data) : amount;

    /// <summary>
    /// The value cell of an editable concept. In manual mode it is a box over the concept edit:
    /// empty keeps the original, a figure replaces it and "No aplica" records an express zero. In
    /// XML mode, or with another context shown, the effective figure is read-only.
    /// </summary>
    private FrameworkElement EffectiveControl601(string key, decimal? original, decimal? amount)
    {
        var manual = Manual601(key);
        var effective = Effective601(key, original, manual);
        var tip = EditLabel601(key) + " · Original: " + Money(original) + " · Efectivo: " + Money(effective);
        if (!manual || PeriodCapture is null || !ContextMatches() || IsBusy)
            return new TextBlock
            {
                Text = Money(amount is null && original is null ? null : effective), FontSize = 14, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 5, 0, 5), ToolTip = WrappedTip(tip)
            };
        var edit = PeriodCapture.ConceptEdits.GetValueOrDefault(key);
        var box = new TextBox
        {
            Text = edit is null ? "" : edit.NoApply ? "0" : edit.Value, FontSize = 14, MinHeight = 27, Margin = new Thickness(3, 2, 0, 2),
            HorizontalContentAlignment = HorizontalAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 40, Tag = key,
            ToolTip = WrappedTip(tip + ". Vacío conserva el original; punto decimal, sin separadores de miles."),
        };
        // An unparseable edit blocks the figure instead of falling back to the original.
        if (Pre601ConceptAmounts.Invalid(PeriodCapture.ConceptEdits, key, true)) box.Background = new SolidColorBrush(Color.FromRgb(255, 240, 240));
        PreloadViewport.Name(box, EditLabel601(key), key);
        var noApply = new MenuItem { Header = "No aplica (0)" };
        noApply.Click += (_, _) => ChangeConceptEdit601(key, new Pre601ConceptEdit("", true), box);
        var clear = new MenuItem { Header = "Usar original" };
        clear.Click += (_, _) => ChangeConceptEdit601(key, null, box);
        box.ContextMenu = new ContextMenu { Items = { noApply, clear } };
        box.TextChanged += (_, _) =>
        {
            var text = box.Text.Trim();
            var current = PeriodCapture?.ConceptEdits.GetValueOrDefault(key);
            if (current is not null && (current.NoApply ? "0" : current.Value) == text) return;
            ChangeConceptEdit601(key, text.Length == 0 ? null : new Pre601ConceptEdit(text, false), box);
        };
        box.LostKeyboardFocus += (_, _) => LogConceptEdit601(key);
        // The presentation is rebuilt after each edit, so the box of the key being typed in takes
        // the focus and caret back.
        if (editFocusKey == key)
        {
            var caret = editFocusCaret;
            editFocusKey = null;
            box.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (!box.IsVisible) return;
                box.Focus();
                box.CaretIndex = Math.Min(caret, box.Text.Length);
            });
        }
        return box;
    }

    /// <summary>
    /// Stores or removes one concept edit, clears the review of its section and recalculates once
    /// the current keystroke has been handled.
    /// </summary>
    private void ChangeConceptEdit601(string key, Pre601ConceptEdit? edit, TextBox box)
    {
        if (setting || PeriodCapture is not { } period || !CanMutateCapture601(0)) return;
        if (edit is null) period.ConceptEdits.Remove(key);
        else period.ConceptEdits[key] = edit;
        if (key.StartsWith("ISR.", StringComparison.Ordinal)) { period.IsrReviewed = false; period.IncomeConfirmed &= key != "ISR.MonthIncome"; }
        else if (key.StartsWith("IVA.", StringComparison.Ordinal)) period.VatReviewed = false;
        else period.PayrollReviewed = false;
        manualChanged = true;
        editFocusKey = key;
        editFocusCaret = box.CaretIndex;
        if (editRefreshPending) return;
        editRefreshPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            editRefreshPending = false;
            SyncReviews();
            Recalculate();
        });
    }

    private void LogConceptEdit601(string key)
    {
        if (setting || yearCapture is null || PeriodCapture is not { } period || data is null) return;
        var edit = period.ConceptEdits.GetValueOrDefault(key);
        var value = edit is null ? "" : edit.NoApply ? "0" : edit.Value;
        var origin = edit is null ? "Original XML" : edit.NoApply ? "No aplica confirmado" : "Captura manual";
        var last = yearCapture.History.LastOrDefault(x => x.Field == key && x.Period == data.Dossier.Profile.Period);
        if ((last?.Value == value && last.Origin == origin) || (last is null && edit is null)) return;
        if (!CanMutateCapture601(1)) return;
        Precarga601Workflow.Log(yearCapture, period.Month, key, value, origin, "Ajuste del concepto; original conservado.");
    }

    /// <summary>
    /// Writes the chosen rows of one concept to a new Excel file, after the licence check.
    /// </summary>
    private void ExportWorkbook601(Window owner, string title, ConceptRow601[] rows)
    {
        if (data == null || rows.Length == 0) return;
        var profile = data.Dossier.Profile;
        if (!LicensingAccess.EnsureWork(owner, profile.Rfc)) return;
        string path;
        if (LocalQaSession.Current is { } session) path = session.Export();
        else
        {
            var dialog = new SaveFileDialog { Title = "Exportar partidas del concepto", Filter = "Excel|*.xlsx", OverwritePrompt = false, FileName = "Precarga-601-" + profile.Period + "-concepto.xlsx" };
            if (dialog.ShowDialog(owner) != true) return;
            path = dialog.FileName;
        }
        try
        {
            path = ConceptExcel601.SaveNewCopy(path, title, profile.Rfc, profile.Period, rows.Length + " fila(s) elegidas",
                rows.Select(r => new ConceptExcel601.Row(r.Nombre, r.RFC, r.Fecha, r.Sentido, r.Tipo, r.Concepto, r.Moneda, r.Original, r.DiferenciaManual, r.Efectivo, r.Metodo, r.Forma, r.Fuente, r.Archivo, r.UUID)).ToArray(),
                OwnName601(), "PM 601");
            Information("Excel generado: " + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { Information("No se pudo exportar: " + ex.Message); }
    }

    private void CopyText(string text)
    {
        try { Clipboard.SetText(text); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException) { Information("No se pudo copiar: " + ex.Message); }
    }

    private void Information(string message)
    {
        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
        // A local QA session shows the text as a notice and never waits on a dialog.
        if (LocalQaSession.Current != null && owner != null) LocalQaSession.Notice(owner, message, "Precarga fiscal");
        else if (owner != null) MessageBox.Show(owner, message, "Precarga fiscal", MessageBoxButton.OK, MessageBoxImage.Information);
        else MessageBox.Show(message, "Precarga fiscal", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Row dates are written as yyyy-MM-dd. Rows without a date, such as manual adjustments, read
    /// as the earliest date, so they are listed until a start date is chosen; other text is no date.
    /// </summary>
    private static DateTime? ParseDate(string text) =>
        string.IsNullOrWhiteSpace(text) ? DateTime.MinValue
        : DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date
        : DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : null;
}

/// <summary>Regular expressions of the 601 preload.</summary>
internal static partial class Regex601
{
    /// <summary>Any character that is not a letter, digit or underscore.</summary>
    [GeneratedRegex(@"\W", RegexOptions.CultureInvariant)]
    internal static partial Regex NonWord();
}
