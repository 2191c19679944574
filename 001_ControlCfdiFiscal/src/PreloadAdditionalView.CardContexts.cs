/*
 * Gives the handlers and lambdas of the preload additional view small objects that hold the state
 * they need. The cards context sizes a card grid and opens tables built from the paper's cash,
 * payroll and retention records. The concept, missing-field and issue contexts send card actions
 * back to the view. The metric context picks which tax amounts to total for a metric key. The
 * concept-rows context filters, summarizes, copies and exports the rows of a concept window. Each
 * context reaches the view or its controls through fields that must be set before any of its
 * handlers run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;
using Microsoft.Win32;

namespace ControlCfdiFiscal;

public sealed partial class PreloadAdditionalView : UserControl
{
    private static partial class PreloadFilters
    {
        internal static IEnumerable<PreloadTax> Taxes(PreloadCash c) => c.Taxes;

        /// <summary>
        /// All four conditions must hold: transfer kind, tax code 002, rate factor, and a rate
        /// equal to 0.16 as a decimal value, so 0.160m also matches.
        /// </summary>
        internal static bool IsVat16Transfer(PreloadTax t) => t.Kind == "Traslado" && t.Code == "002" && t.Factor == "Tasa" && t.Rate == 0.16m;

        internal static decimal? Basis(PreloadTax t) => t.Basis;

        internal static bool IsCashPayment(PreloadCash c) => c.PaymentForm == "01";

        /// <summary>
        /// Yields both identifiers of a cash record, which may be empty strings, so callers pair it
        /// with HasId to keep only non-empty ones.
        /// </summary>
        internal static IEnumerable<string> Ids(PreloadCash c) => new[] { c.SourceUuid, c.InvoiceUuid };

        internal static bool HasId(string id) => id.Length > 0;

        internal static bool IsIsr(PreloadConcept c) => c.Code == "ISR";

        internal static bool IsIva(PreloadConcept c) => c.Code == "IVA";

        /// <summary>
        /// VatCandidate is nullable, and only an explicit true counts, so this and
        /// IsNotVatCandidate split any list with no overlap and null falling on the "not" side.
        /// </summary>
        internal static bool IsVatCandidate(PreloadCash c) => c.VatCandidate == true;

        internal static bool IsNotVatCandidate(PreloadCash c) => c.VatCandidate != true;

        internal static bool IsPayroll(PreloadConcept c) => c.Code == "NOMINA";
    }

    private sealed class CardsContext
    {
        public UniformGrid cards = null!;
        public PreloadAdditionalView view = null!;

        internal void ResizeColumns(object sender, SizeChangedEventArgs e)
        {
            // One column per full 225 units of width, truncated and clamped to 1–3: 500 gives 2,
            // 100 gives 1, 900 would give 4 and is clamped to 3.
            var columns = Math.Clamp((int)(cards.ActualWidth / 225), 1, 3);
            // Assigns only on change, so a resize that keeps the same count does not reset Columns
            // and re-lay out the grid.
            if (cards.Columns != columns) cards.Columns = columns;
        }

        internal void SetPayrollPresence(bool enabled) => view.ChangePayrollPresence(enabled, false);

        internal void ClearPayrollPresence() => view.ChangePayrollPresence(false, true);

        /// <summary>
        /// Table gets a title, the rows to show and the identifiers of those rows; the direction
        /// filter runs twice, once for the rows and once for the identifier list, which may include
        /// empty identifiers.
        /// </summary>
        internal void ShowIncome() =>
            view.Table("Ingresos cobrados", view.paper.Cash.Where(c => c.Direction == "Emitido"), view.paper.Cash.Where(c => c.Direction == "Emitido").SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }));

        internal void ShowExpenses() =>
            view.Table("Gastos pagados", view.paper.Cash.Where(c => c.Direction == "Recibido"), view.paper.Cash.Where(c => c.Direction == "Recibido").SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }));

        /// <summary>
        /// Flattens each tax into one row that repeats its cash record's fields; the identifier
        /// list covers every cash record, including those without taxes.
        /// </summary>
        internal void ShowTaxBreakdown() =>
            view.Table("Desglose documental impuestos",
                view.paper.Cash.SelectMany(c => c.Taxes.Select(t => new { c.SourceUuid, c.InvoiceUuid, c.Period, c.Direction, t.Kind, t.Code, t.Factor, t.Rate, t.Basis, t.Amount, c.VatComplete, c.Status })),
                view.paper.Cash.SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }));

        /// <summary>
        /// Only records whose Source begins with "REP" in an ordinal, case-sensitive comparison are
        /// shown.
        /// </summary>
        internal void ShowPaymentsByDate() =>
            view.Table("Pagos por FechaPago", view.paper.Cash.Where(c => c.Source.StartsWith("REP", StringComparison.Ordinal)), view.paper.Cash.Where(c => c.Source.StartsWith("REP", StringComparison.Ordinal)).SelectMany(c => new[] { c.SourceUuid, c.InvoiceUuid }));

        internal void ShowPayroll() =>
            view.Table("Nómina", view.paper.Payroll, view.paper.Payroll.Select(p => p.Uuid));

        /// <summary>
        /// One row per retention detail, but one identifier per retention document, so a document
        /// with several details is listed once among the identifiers.
        /// </summary>
        internal void ShowPlatformServices() =>
            view.Table("Servicios plataformas",
                view.paper.Retentions.SelectMany(r => r.Document.Details.Select(d => new { r.Document.Uuid, r.Document.Period, d.ServiceType, d.PaymentCode, d.Gross, d.OutputVat, d.Fee })),
                view.paper.Retentions.Select(r => r.Document.Uuid));
    }

    private sealed class ConceptCardContext
    {
        public PreloadConcept concept = null!;
        public CardsContext owner = null!;

        internal bool Matches(PreloadMissingField f) => f.Concept == concept.Code;

        /// <summary>
        /// The Rental606 profile goes to the rental details screen; every other profile uses the
        /// generic profile details for the same concept code.
        /// </summary>
        internal void OpenDetails()
        {
            if (owner.view.profile == PreloadProfile.Rental606)
            {
                owner.view.OpenRentalDetails(concept.Code);
                return;
            }
            owner.view.OpenProfileDetails(concept.Code);
        }
    }

    private sealed class MissingFieldContext
    {
        public PreloadMissingField needed = null!;
        public ConceptCardContext card = null!;

        internal void Complete() => card.owner.view.CompleteRequired(needed.Key, needed.Concept);
    }

    private sealed class IssueContext
    {
        public PreloadIssue issue = null!;

        internal bool Matches(ImportedDocument d) => d.Document.Uuid == issue.Uuid;
    }

    private sealed class MetricContext
    {
        public string key = "";
        public HashSet<string> ids = null!;
        public HashSet<string> seen = null!;

        /// <summary>
        /// Chooses what to total by key group and passes the matching tax values to
        /// PreloadPaper.Sum: 16% VAT bases, transferred VAT amounts, withheld VAT (code 002) or
        /// withheld ISR (code 001); any other key falls back to the record's NetBasis.
        /// </summary>
        internal decimal? Amount(PreloadCash cash)
        {
            var taxes = cash.Taxes;
            if (key is "VatBasis16" or "VatPaidBasis16")
                return PreloadPaper.Sum(taxes.Where(t => t.Kind == "Traslado" && t.Code == "002" && t.Factor == "Tasa" && t.Rate == 0.16m).Select(t => t.Basis), false);
            if (key is "VatOutput" or "VatInput" or "IVA" or "CashVat")
                return PreloadPaper.Sum(taxes.Where(t => t.Kind == "Traslado" && t.Code == "002").Select(t => t.Amount), false);
            if (key == "VatClientRetention")
                return PreloadPaper.Sum(taxes.Where(t => t.Kind == "Retención" && t.Code == "002").Select(t => t.Amount), false);
            if (key is "IsrHeld" or "OwnWithholding")
                return PreloadPaper.Sum(taxes.Where(t => t.Kind == "Retención" && t.Code == "001").Select(t => t.Amount), false);
            return cash.NetBasis;
        }

        /// <summary>
        /// A document counts as new only if its identifier belongs to this metric and has not yet
        /// been recorded in seen.
        /// </summary>
        internal bool IsNew(ImportedDocument d) => ids.Contains(d.Document.Uuid) && !seen.Contains(d.Document.Uuid);

        /// <summary>
        /// A null ids set means no restriction, so every retention is listed.
        /// </summary>
        internal bool IsListed(PreloadRetention r) => ids == null || ids.Contains(r.Document.Uuid);

        internal bool IsUnseen(ImportedDocument d) => !seen.Contains(d.Document.Uuid);
    }

    private sealed class ConceptRowsContext
    {
        public ConceptExcel601.Row[] all = null!;
        public TextBox search = null!;
        public ComboBox sense = null!;
        public ComboBox type = null!;
        public DatePicker from = null!;
        public DatePicker to = null!;
        public TextBlock footer = null!;
        public DataGrid grid = null!;
        public PreloadAdditionalView view = null!;
        public Window window = null!;
        public string caption = "";

        internal ConceptExcel601.Row[] Filtered() => all.Where(Matches).ToArray();

        internal bool Matches(ConceptExcel601.Row r)
        {
            // A blank or whitespace-only search is ignored; otherwise the trimmed text must
            // appear, ignoring case, in at least one of the seven text fields.
            if (!string.IsNullOrWhiteSpace(search.Text) && !new[] { r.Nombre, r.RFC, r.Fecha, r.Concepto, r.Fuente, r.Archivo, r.UUID }.Any(ContainsSearch)) return false;
            // Index 0 is taken as the unfiltered choice; any other selection must equal the row's
            // value as text.
            if (sense.SelectedIndex != 0 && r.Sentido != sense.SelectedItem?.ToString()) return false;
            if (type.SelectedIndex != 0 && r.Tipo != type.SelectedItem?.ToString()) return false;
            // Once a bound is set, rows whose Fecha does not parse are dropped; rows on the bound
            // itself pass, since only strictly earlier or later dates fail.
            if (from.SelectedDate is { } start && (!DateTime.TryParse(r.Fecha, out var date) || date < start)) return false;
            if (to.SelectedDate is { } end && (!DateTime.TryParse(r.Fecha, out var last) || last > end)) return false;
            return true;
        }

        internal bool ContainsSearch(string x) => x.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase);

        internal void UpdateFooter()
        {
            // Summarizes three sets: the whole concept, whatever the grid currently shows (empty
            // when it has no source), and the current selection.
            footer.Text = "Concepto completo: " + RowSummary(all)
                + "   |   Filtradas: " + RowSummary(grid.ItemsSource?.Cast<ConceptExcel601.Row>().ToArray() ?? Array.Empty<ConceptExcel601.Row>())
                + "   |   Seleccionadas: " + RowSummary(grid.SelectedItems.Cast<ConceptExcel601.Row>().ToArray());
        }

        internal void Refresh()
        {
            // Filtering always restarts from all, so every filter change is applied to the
            // complete row set.
            grid.ItemsSource = Filtered();
            UpdateFooter();
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e) => Refresh();

        internal void OnFilterChanged(object sender, SelectionChangedEventArgs e) => Refresh();

        internal void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateFooter();

        internal void ClearFilters()
        {
            search.Text = "";
            from.SelectedDate = null;
            to.SelectedDate = null;
            sense.SelectedIndex = 0;
            type.SelectedIndex = 0;
        }

        internal void SelectAll()
        {
            grid.SelectAll();
            UpdateFooter();
        }

        internal void UnselectAll()
        {
            grid.UnselectAll();
            UpdateFooter();
        }

        internal void Copy(bool chosen)
        {
            // Selected rows come from the grid, while the filtered case rebuilds the list from all
            // rather than reading the grid's items.
            var rows = chosen ? grid.SelectedItems.Cast<ConceptExcel601.Row>().ToArray() : Filtered();
            // With no rows the method returns early and leaves the status text untouched.
            if (rows.Length == 0) return;
            try
            {
                // Produces tab-separated text with a header line and CRLF between rows; each cell
                // goes through CellText first.
                Clipboard.SetText("Nombre contraparte\tRFC\tFecha\tSentido\tTipo\tConcepto\tMoneda\tOriginal\tDiferencia manual\tEfectivo\tMetodo\tForma\tFuente\tArchivo\tUUID\r\n"
                    + string.Join("\r\n", rows.Select(r => string.Join("\t", new object[] { r.Nombre, r.RFC, r.Fecha, r.Sentido, r.Tipo, r.Concepto, r.Moneda, r.Original, r.DiferenciaManual, r.Efectivo, r.Metodo, r.Forma, r.Fuente, r.Archivo, r.UUID }.Select(CellText)))));
                view.status.Text = rows.Length + " fila(s) copiadas: " + (chosen ? "seleccionadas" : "filtradas");
            }
            catch (Exception ex)
            {
                view.status.Text = "No se pudo copiar: " + ex.Message;
            }
        }

        internal void CopySelected() => Copy(true);

        internal void CopyFiltered() => Copy(false);

        internal void Export(bool chosen)
        {
            var rows = chosen ? grid.SelectedItems.Cast<ConceptExcel601.Row>().ToArray() : Filtered();
            // Exporting needs both rows and a successful licensing check for the taxpayer's RFC; a
            // failed check simply returns.
            if (rows.Length == 0 || !LicensingAccess.EnsureWork(window, view.context.Taxpayer.Rfc)) return;
            string path;
            // An active local QA session supplies the target path, so no save dialog is shown.
            if (LocalQaSession.Current is { } session)
            {
                path = session.Export();
            }
            else
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Exportar partidas del concepto",
                    Filter = "Excel|*.xlsx",
                    OverwritePrompt = false,
                    FileName = "Precarga-" + view.context.Key + "-" + view.context.Taxpayer.Period + "-concepto.xlsx"
                };
                // Cancelling the dialog ends the export without changing the status.
                if (dialog.ShowDialog(window) != true) return;
                path = dialog.FileName;
            }
            try
            {
                // SaveNewCopy returns the path it actually wrote, which can differ from the chosen
                // one, and the status shows that returned path.
                path = ConceptExcel601.SaveNewCopy(path, caption, view.context.Taxpayer.Rfc, view.context.Taxpayer.Period, chosen ? "Seleccionadas" : "Filtradas", rows, view.ProfileCompanyName(), view.context.Regime);
                view.status.Text = "Excel generado: " + path;
            }
            catch (Exception ex)
            {
                view.status.Text = "No se pudo exportar: " + ex.Message;
            }
        }

        internal void ExportSelected() => Export(true);

        internal void ExportFiltered() => Export(false);

        internal void OpenSource(object sender, MouseButtonEventArgs e)
        {
            // Opens a preview only when the selected row has a UUID and a dossier document with
            // the same UUID exists; otherwise the double-click does nothing.
            if (grid.SelectedItem is not ConceptExcel601.Row row || row.UUID.Length == 0) return;
            var document = view.data.Dossier.Documents.FirstOrDefault(x => x.Document.Uuid == row.UUID);
            if (document is not null) CfdiSourcePreviewWindow.Show(window, document);
        }
    }

    private sealed class PayrollMetricContext
    {
        public bool salary;

        /// <summary>
        /// The salary flag chooses between the salary and assimilated metric codes, so one context
        /// serves both payroll kinds.
        /// </summary>
        internal bool IsXmlKnown(PreloadMetric m) => m.Code == (salary ? "PayrollSalaryXmlKnown" : "PayrollAssimilatedXmlKnown");

        internal bool IsManualDifference(PreloadMetric m) => m.Code == (salary ? "PayrollSalaryManualDifference" : "PayrollAssimilatedManualDifference");
    }
}
