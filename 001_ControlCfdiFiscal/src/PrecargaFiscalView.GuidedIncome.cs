/*
 * Drives the guided income step of the monthly 601 preload in a WPF view. Most methods start by
 * building a plan with Precarga601GuidedIncome.Build from data and yearCapture, then draw it,
 * confirm it or turn its pending messages into clickable tasks. Confirmation stamps the
 * accumulated income, XML income, income hash and prior fingerprint onto PeriodCapture. Several
 * actions set manualChanged and call Recalculate. Payroll presence is reconciled with
 * payrollPresenceStore from payroll evidence, and ExportPdf recalculates from the current inputs
 * before it saves a PDF.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ControlCfdiFiscal;

public sealed partial class PrecargaFiscalView
{
    /// <summary>
    /// Rebuilds priorPanel from scratch on each call. Each row's children are cleared before the
    /// panel itself. The shared controls priorChoice, priorText and priorNoApply are re-added to a
    /// new summary, and WPF lets an element have only one parent, so they must first leave the old
    /// rows.
    /// </summary>
    private void RefreshGuidedPrior601()
    {
        if (data == null || yearCapture == null) return;
        var profile = data.Dossier.Profile;
        var plan = Precarga601GuidedIncome.Build(data, yearCapture);
        foreach (var row in priorPanel.Children.OfType<WrapPanel>()) row.Children.Clear();
        priorPanel.Children.Clear();
        SyncGuided601();
        // For Month 4 this steps back one month from the first of month 4 and names month 3 of the
        // same year in Mexican Spanish; January gets a fixed sentence instead.
        var month = profile.Month == 1 ? "Enero: sin meses anteriores del ejercicio"
            : "Antecedentes hasta " + new DateTime(profile.Year, profile.Month, 1).AddMonths(-1)
                .ToString("MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
        var summary = new WrapPanel { Margin = new Thickness(0, 2, 0, 1) };
        summary.Children.Add(new TextBlock
        {
            Text = month + ":",
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0)
        });
        // Only months after January show the editable prior controls; January has no earlier
        // months, so a literal 0.00 is shown.
        if (profile.Month > 1)
        {
            summary.Children.Add(priorChoice);
            summary.Children.Add(priorText);
            summary.Children.Add(priorNoApply);
        }
        else
            summary.Children.Add(new TextBlock
            {
                Text = "0.00",
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });
        priorPanel.Children.Add(summary);
        if (profile.Month > 1)
        {
            var details = new WrapPanel();
            // The plan is rebuilt when the button is clicked, not taken from the one built above,
            // so the detail reflects edits made after the panel was drawn.
            Button(details, "Ver detalle", () =>
            {
                var current = Precarga601GuidedIncome.Build(data, yearCapture);
                // UUIDs are listed only when the prior comes from XML; for Month 4 that is every
                // income whose Fecha falls in months 1 to 3.
                var monthly = current.PriorSource == "xml"
                    ? data.Ingresos.Where(x => x.Fecha.Month < profile.Month).Select(x => x.Uuid).ToArray()
                    : Array.Empty<string>();
                ShowConceptDocuments601("Prior", "Ingresos anteriores", monthly,
                    current.PriorXml, current.PriorEffective);
            }, false);
            priorPanel.Children.Add(details);
        }
        // Shows the three candidate prior amounts side by side. While OverlapPending is set, the
        // user is asked to pick one source; an empty PriorSource is shown as pending.
        priorComparison.Text = profile.Month == 1
            ? "El antecedente es 0 solo porque enero es el primer mes; los demás datos ISR siguen siendo independientes."
            : "Captura: " + Money(plan.PriorManual) + " · XML anteriores: " + Money(plan.PriorXml) +
              " · Periodo guardado: " + Money(plan.PriorSaved) +
              (plan.OverlapPending ? " · Compara y elige una sola fuente." :
                " · Fuente usada: " + (plan.PriorSource.Length == 0 ? "pendiente" : plan.PriorSource) + ".");
        // Red text marks that the plan still has a Pending message.
        priorComparison.Foreground = plan.Pending == null ? Brushes.SlateGray : Brushes.Firebrick;
        priorPanel.Children.Add(priorComparison);
        // The migration offer appears only while an older accumulated "ISR.Income" edit is still
        // stored in the capture.
        if (PeriodCapture?.ConceptEdits.ContainsKey("ISR.Income") == true)
        {
            var migration = new WrapPanel();
            Text(migration,
                "Captura acumulada de la versión anterior conservada; revisar antes de trasladar al mes.", 12);
            Button(migration, "Comparar y trasladar", MigrateLegacyIncome601, false);
            priorPanel.Children.Add(migration);
        }
    }

    /// <summary>
    /// Turns an older accumulated income into a month income by subtracting the chosen prior.
    /// Example: accumulated 150000.00 and prior 100000.00 give a month income of 50000.00, written
    /// as "50000.00" in invariant culture.
    /// </summary>
    private void MigrateLegacyIncome601()
    {
        if (data == null || yearCapture == null || PeriodCapture?.ConceptEdits.TryGetValue(
                "ISR.Income", out var legacy) != true)
            return;
        var plan = Precarga601GuidedIncome.Build(data, yearCapture);
        var accumulated = legacy.NoApply ? 0m : Pre601ConceptAmounts.Parse(legacy.Value, false);
        // Stops when the amount can't be parsed, no prior is chosen, or the subtraction would go
        // negative. A NoApply legacy edit counts as 0, so it passes only when the prior is also 0.
        if (accumulated == null || plan.PriorEffective == null || accumulated < plan.PriorEffective)
        {
            status.Text = "Completa el antecedente y revisa la captura acumulada conservada antes de trasladarla.";
            return;
        }
        var month = accumulated.Value - plan.PriorEffective.Value;
        // Short-circuit order matters: CanMutateCapture601 runs only after the user accepts the
        // dialog.
        if (!Confirm601("Captura acumulada anterior: " + Money(accumulated) +
            ". Antecedente elegido: " + Money(plan.PriorEffective) +
            ". Ingreso del mes resultante: " + Money(month) + ". El original y la decisión quedarán en el historial. ¿Trasladar?",
            "Confirmar reemplazo de captura") || !CanMutateCapture601(1)) return;
        PeriodCapture.ConceptEdits["ISR.MonthIncome"] = new Pre601ConceptEdit(
            month.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), false);
        // Dropping "ISR.Income" removes the migration link on the next refresh. The flags below
        // are reset so the new month income must be confirmed and reviewed again.
        PeriodCapture.ConceptEdits.Remove("ISR.Income");
        PeriodCapture.IsrXmlMode = false;
        PeriodCapture.IncomeConfirmed = false;
        PeriodCapture.IsrReviewed = false;
        Precarga601Workflow.Log(yearCapture, PeriodCapture.Month, "ISR.Income", "",
            "Traslado de captura acumulada anterior",
            "Acumulado " + accumulated + "; antecedente " + plan.PriorEffective + "; mes " + month);
        manualChanged = true;
        SyncReviews();
        Recalculate();
    }

    /// <summary>
    /// Confirms the plan's accumulated income after a permission check and logs the decision. It
    /// returns early when all five stamped values already match, so repeating with unchanged inputs
    /// neither logs nor marks changes.
    /// </summary>
    private void ConfirmGuidedIncome601()
    {
        if (data == null || yearCapture == null || PeriodCapture == null) return;
        var plan = Precarga601GuidedIncome.Build(data, yearCapture);
        // With no accumulated total, the plan's own pending message is shown, or a generic one
        // when it has none.
        if (plan.Accumulated == null)
        {
            status.Text = plan.Pending ?? "Faltan ingresos para confirmar.";
            return;
        }

        if (PeriodCapture.IncomeConfirmed &&
            PeriodCapture.ConfirmedAccumulatedIncome == plan.Accumulated &&
            PeriodCapture.ConfirmedXmlIncome == Precarga601Workflow.XmlIncome(data) &&
            PeriodCapture.IncomeFingerprint == Precarga601Workflow.IncomeHash(data) &&
            PeriodCapture.ConfirmedGuidedFingerprint == plan.PriorFingerprint) return;
        if (!CanMutateCapture601(1)) return;
        PeriodCapture.IncomeConfirmed = true;
        PeriodCapture.ConfirmedAccumulatedIncome = plan.Accumulated;
        PeriodCapture.ConfirmedXmlIncome = Precarga601Workflow.XmlIncome(data);
        PeriodCapture.IncomeFingerprint = Precarga601Workflow.IncomeHash(data);
        PeriodCapture.ConfirmedGuidedFingerprint = plan.PriorFingerprint;
        Precarga601Workflow.Log(yearCapture, PeriodCapture.Month, "Ingresos acumulados",
            plan.Accumulated.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "Antecedente " + plan.PriorSource + " + mes", "XML originales y captura separados; cobertura fiscal por revisar.");
        manualChanged = true;
        Recalculate();
    }

    /// <summary>
    /// Stamps the same five confirmation values as ConfirmGuidedIncome601, but without the
    /// permission check, log entry or Recalculate. It also requires ContextMatches and silently
    /// does nothing when the plan has no accumulated total.
    /// </summary>
    private void RecordGuidedIncome601()
    {
        if (data == null || yearCapture == null || PeriodCapture == null || !ContextMatches()) return;
        var plan = Precarga601GuidedIncome.Build(data, yearCapture);
        if (plan.Accumulated == null) return;
        var xmlIncome = Precarga601Workflow.XmlIncome(data);
        var incomeHash = Precarga601Workflow.IncomeHash(data);
        if (PeriodCapture.IncomeConfirmed &&
            PeriodCapture.ConfirmedAccumulatedIncome == plan.Accumulated &&
            PeriodCapture.ConfirmedXmlIncome == xmlIncome &&
            PeriodCapture.IncomeFingerprint == incomeHash &&
            PeriodCapture.ConfirmedGuidedFingerprint == plan.PriorFingerprint) return;
        PeriodCapture.IncomeConfirmed = true;
        PeriodCapture.ConfirmedAccumulatedIncome = plan.Accumulated;
        PeriodCapture.ConfirmedXmlIncome = xmlIncome;
        PeriodCapture.IncomeFingerprint = incomeHash;
        PeriodCapture.ConfirmedGuidedFingerprint = plan.PriorFingerprint;
        manualChanged = true;
    }

    /// <summary>
    /// Collects (text, action) tasks from the guided plan and from the ISR and IVA pending and
    /// error lists. Issues are routed by exact ordinal prefix, so a message whose wording changes
    /// stops getting a link. If any task exists, a red box of link buttons is inserted into
    /// summary.
    /// </summary>
    private void RefreshGuidedPending601()
    {
        if (data == null || result == null || yearCapture == null) return;
        var plan = Precarga601GuidedIncome.Build(data, yearCapture);
        var tasks = new List<(string Text, Action Do)>();
        if (plan.Pending != null)
            tasks.Add((plan.Pending, () => {
                if (string.IsNullOrWhiteSpace(priorText.Text))
                {
                    priorText.Text = "0.00";
                    priorNoApply.IsChecked = false;
                    Recalculate();
                }
                FocusGuided601(priorText);
            }));
        foreach (var issue in result.PendientesIsr.Concat(result.ErroresIsr))
        {
            // Income issues are skipped here; income tasks come only from plan.Pending above.
            if (issue.StartsWith("Ingresos ", StringComparison.Ordinal)) continue;
            var field = issue.StartsWith("Coeficiente", StringComparison.Ordinal) ? "Coef"
                : issue.StartsWith("PTU", StringComparison.Ordinal) ? "Ptu"
                : issue.StartsWith("Anticipos", StringComparison.Ordinal) ? "Advances"
                : issue.StartsWith("Pérdidas", StringComparison.Ordinal) ? "Losses"
                : issue.StartsWith("Pagos anteriores", StringComparison.Ordinal) ? "Previous"
                : issue.StartsWith("ISR art.54", StringComparison.Ordinal) ? "Art54"
                : issue.StartsWith("Otros créditos ISR", StringComparison.Ordinal) ? "OtherIsr" : null;
            if (field != null)
                tasks.Add(("ISR: " + issue + ". Abrir captura.", () => FocusGuided601(fields[field])));
        }
        foreach (var issue in result.PendientesIva.Concat(result.ErroresIva))
        {
            var field = issue.StartsWith("Ajuste acreditable", StringComparison.Ordinal) ? "VatAdjustment"
                : issue.StartsWith("Otros cargos IVA", StringComparison.Ordinal) ? "VatCharges"
                : issue.StartsWith("Otros créditos IVA", StringComparison.Ordinal) ? "VatCredits" : null;
            // An IVA issue can map to a field or to a concept; the field takes precedence when the
            // click runs.
            var concept = issue.StartsWith("IVA trasladado", StringComparison.Ordinal) ? "IVA.Output"
                : issue.StartsWith("IVA acreditable", StringComparison.Ordinal) ? "IVA.Candidate"
                : issue.StartsWith("Retenciones IVA clientes", StringComparison.Ordinal) ? "IVA.Client" : null;
            if (field != null || concept != null)
                tasks.Add(("IVA: " + issue + ". Abrir concepto.", () =>
                {
                    if (field != null) FocusGuided601(fields[field]);
                    else OpenConcept601(concept);
                }));
        }
        if (result.IsrSalarios == null)
            tasks.Add(("Nómina: revisar CFDI, clasificación o importe faltante.", OpenPayrollPending601));
        // Any import outcome other than Imported or Duplicate counts as a document still to load.
        if (data.Dossier.Outcomes.Any(x => x.Status is not ("Importado" or "Duplicado")))
            tasks.Add(("Faltan documentos por importar. Ver avisos y volver a cargar la carpeta.",
                () => Open601Details("Import")));
        if (tasks.Count == 0) return;
        var panel = new StackPanel { Margin = new Thickness(0, 4, 7, 4) };
        panel.Children.Add(new TextBlock
        {
            Text = "Pendientes para completar la precarga",
            FontWeight = FontWeights.SemiBold,
            FontSize = 12
        });
        // DistinctBy keeps the first task for each text, so an issue in both the pending and error
        // lists shows once.
        foreach (var t in tasks.DistinctBy(x => x.Text))
        {
            var link = new Button
            {
                Content = t.Text,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(5, 2, 5, 2),
                FontSize = 12,
                Background = Brushes.White,
                BorderThickness = new Thickness(0),
                Foreground = Brushes.Firebrick,
                Margin = new Thickness(0, 2, 0, 0)
            };
            link.Click += (_, _) => t.Do();
            panel.Children.Add(link);
        }
        // Math.Min keeps the insert index valid if summary has fewer than two children.
        summary.Children.Insert(Math.Min(2, summary.Children.Count),
            new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 244, 244)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(236, 195, 195)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7),
                Child = panel
            });
    }

    /// <summary>
    /// Queued at Loaded priority so the control has been laid out, for example after Recalculate
    /// redraws, before it is focused; hidden controls are skipped. The two-second highlight is
    /// cleared only if the background is still this same brush instance, so a background set
    /// meanwhile is kept.
    /// </summary>
    private static void FocusGuided601(Control control)
    {
        control.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!control.IsVisible) return;
            control.BringIntoView();
            control.Focus();
            if (control is TextBox text) text.SelectAll();
            var brush = new SolidColorBrush(Color.FromRgb(255, 240, 240));
            control.Background = brush;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (control.Background == brush) control.ClearValue(Control.BackgroundProperty);
            };
            timer.Start();
        });
    }

    /// <summary>
    /// Payroll counts as evidenced by any payroll CFDI, or by any "NOMINA." concept edit that
    /// applies and has a non-blank value.
    /// </summary>
    private bool PayrollHasEvidence601()
        => data?.Nomina.Count > 0 || PeriodCapture?.ConceptEdits.Any(x =>
            x.Key.StartsWith("NOMINA.", StringComparison.Ordinal) &&
            !x.Value.NoApply && !string.IsNullOrWhiteSpace(x.Value.Value)) == true;

    /// <summary>
    /// Payroll UUIDs are sorted ordinally and joined with "|", so load order doesn't change the
    /// key; no payroll, or no data, gives an empty key.
    /// </summary>
    private string PayrollEvidenceKey601()
        => data == null ? "" : string.Join("|", data.Nomina.Select(x => x.Uuid).OrderBy(x => x, StringComparer.Ordinal));

    /// <summary>
    /// Reconciles the period's payroll selection with the store. A capture with no selection, a
    /// stored period never changed (ChangedUtc at MinValue) and the old NoPayroll flag set is
    /// seeded as confirmed absent. NoPayroll stays true only while absence is confirmed and there
    /// is no payroll evidence.
    /// </summary>
    private void SyncPayrollPresence601()
    {
        if (data == null || PeriodCapture == null) return;
        var profile = data.Dossier.Profile;
        var capture = PeriodCapture;
        try
        {
            var saved = payrollPresenceStore.Load(profile).Period(profile.Month);
            var selected = capture.PayrollPresence;
            if (selected == null && saved.ChangedUtc == DateTimeOffset.MinValue && capture.NoPayroll)
                selected = new PayrollPresencePeriod { Enabled = false, ConfirmedAbsent = true,
                    ChangedUtc = DateTimeOffset.UtcNow };
            payrollPresence = payrollPresenceStore.Reconcile(profile, selected,
                PayrollHasEvidence601(), PayrollEvidenceKey601());
            capture.PayrollPresence = payrollPresence.Copy();
            capture.NoPayroll = payrollPresence.ConfirmedAbsent && !PayrollHasEvidence601();
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or
            CryptographicException or JsonException)
        {
            // On a read failure the view falls back to a default selection and reports the message
            // instead of stopping the refresh.
            payrollPresence = new();
            status.Text = "No se pudo leer la selección de nómina: " + exception.Message;
        }
    }

    /// <summary>
    /// Here NoPayroll follows ConfirmedAbsent alone, unlike SyncPayrollPresence601, which also
    /// requires no evidence. On failure the message is shown and Refresh redraws from the current
    /// state.
    /// </summary>
    private void ChangePayrollPresence601(bool enabled, bool confirmed)
    {
        if (data == null || PeriodCapture == null || !ContextMatches()) return;
        if (!CanMutateCapture601(1)) return;
        try
        {
            payrollPresence = payrollPresenceStore.Change(data.Dossier.Profile, enabled, confirmed,
                PayrollHasEvidence601(), PayrollEvidenceKey601());
            PeriodCapture.PayrollPresence = payrollPresence.Copy();
            PeriodCapture.NoPayroll = payrollPresence.ConfirmedAbsent;
            manualChanged = true;
            Recalculate();
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or CryptographicException)
        {
            status.Text = exception.Message;
            Refresh();
        }
    }

    /// <summary>
    /// Payroll UUIDs are matched case-insensitively against the loaded documents; with no payroll
    /// CFDI, the NOMINA details open instead.
    /// </summary>
    private void OpenPayrollPending601()
    {
        if (data == null) return;
        var payrollIds = data.Nomina.Select(x => x.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (payrollIds.Count > 0)
            ShowDocuments(data.Documentos.Where(x => payrollIds.Contains(x.Uuid)));
        else
            Open601Details("NOMINA");
    }

    /// <summary>
    /// The license check runs before any data check. Every field is logged and inputs and result
    /// are rebuilt first, so the PDF matches the screen rather than an older calculation.
    /// </summary>
    private void ExportPdf()
    {
        if (!LicensingAccess.EnsurePdfOrPrint(Owner)) return;
        if (data == null || yearCapture == null || IsBusy || !ContextMatches())
            { status.Text = "Carga y verifica el RFC y periodo antes de exportar PDF."; return; }
        try
        {
            foreach (var name in fields.Keys) LogField(name);
            inputs = Capture();
            result = Precarga601Rules.Calculate(data, inputs);
            Refresh();
            var source = ApprovedPreloadPdfProjection.Build601(data, inputs, result);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Guardar como · PDF fiscal de precarga 601",
                Filter = "Reporte PDF (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                OverwritePrompt = false,
                FileName = $"Precarga-PM601-{source.Rfc}-{data.Dossier.Profile.Period}.pdf"
            };
            if (dialog.ShowDialog(Owner) != true) return;
            // A name without a .pdf extension raises ArgumentException, which the catch below
            // turns into a status message.
            if (!Path.GetExtension(dialog.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("El destino debe ser PDF.");
            ApprovedPreloadPdfFile.SaveNew(dialog.FileName, source);
            // The note says changes are unsaved if anything was edited or no file hash is recorded
            // for the loaded year.
            status.Text = "PDF generado: " + Path.GetFullPath(dialog.FileName) + ". " +
                (manualChanged || string.IsNullOrEmpty(yearCapture.LoadedFileSha256)
                    ? "Capturas con cambios sin guardar." : "Expediente guardado.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            ArgumentException or InvalidOperationException)
        { status.Text = "No se exportó PDF. " + exception.Message; }
    }

    /// <summary>
    /// Removes the element from a Panel, ContentControl or Decorator parent so it can be placed
    /// elsewhere; any other parent, or none, leaves it untouched.
    /// </summary>
    private static void Detach601(FrameworkElement element)
    {
        if (element.Parent is Panel panel) panel.Children.Remove(element);
        else if (element.Parent is ContentControl content) content.Content = null;
        else if (element.Parent is Decorator decorator) decorator.Child = null;
    }
}
