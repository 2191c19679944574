/*
 * Adds editing actions to a preload capture view. They record external decisions about loaded
 * source documents, choose or rectify which profile owns VAT for the RFC and year, and capture
 * declared VAT credit lots and same-year 606 rental excess carryforwards. Each action first needs
 * both context and capture, then asks for values through an Editor dialog and quits if it is
 * cancelled. The three data edits run inside Mutation and write a log entry through
 * PreloadCaptureWorkflow.Log. Owner changes go through the store, then fire VatOwnerChanged and
 * call ReviewVatOwner so the view syncs and recalculates.
 */
using ControlCfdiFiscal.Core;
using ControlCfdiFiscal.Core.PreloadProfiles;
using ControlCfdiFiscal.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ControlCfdiFiscal;

public sealed partial class PreloadAdditionalView : UserControl
{
    /// <summary>
    /// Supplies the captures open elsewhere, so the owner inspection sees all of them; when unset,
    /// ClaimOwner inspects only this view's capture.
    /// </summary>
    internal Func<IReadOnlyList<PreloadOpenCapture>>? OpenCaptures { get; set; }
    internal Action? VatOwnerChanged { get; set; }
    /// <summary>
    /// Null until both context and capture are loaded; otherwise a new pair is built on each read.
    /// </summary>
    internal PreloadOpenCapture? OpenCapture => context is null || capture is null
        ? null
        : new PreloadOpenCapture(context, capture);
    internal void ReviewVatOwner()
    {
        if (context is null || capture is null) return;
        // Only a change reported by the store marks the capture dirty and syncs it, but the
        // rebuild calculation runs whenever context and capture exist.
        if (store.RefreshVatOwner(context, capture))
        {
            dirty = true;
            Sync();
        }
        Calculate(rebuild: true);
    }
    private Window? Owner => Window.GetWindow(this);
    /// <summary>
    /// The view counts as busy while it holds a cancellation source.
    /// </summary>
    public bool IsBusy => cancellation is not null;
    public TaxpayerProfile? ActiveProfile => context?.Taxpayer;
    public void RefreshStateTaxes() => stateTaxes.Sync();

    private void SourceDecision()
    {
        if (capture is null || context is null || data is null) return;
        var source = Editor("Hecho externo; XML intacto",
            ("Uuid", "UUID fuente", string.Empty),
            ("Include", "Incluir: Sí / No / vacío", string.Empty),
            ("Date", "Fecha real PUE yyyy-MM-dd; vacío sin decisión", string.Empty),
            ("Fx", "Tipo cambio PUE positivo; vacío sin decisión", string.Empty),
            ("Support", "Soporte obligatorio", string.Empty));
        if (source is null) return;
        Mutation(() =>
        {
            // Normalizes any GUID format Guid.Parse accepts to the uppercase hyphenated form;
            // malformed text throws FormatException.
            var id = Guid.Parse(source["Uuid"]).ToString().ToUpperInvariant();
            // The UUID must already be loaded, matched case-insensitively among dossier documents
            // or exactly against the uppercased id among retentions.
            if (!data.Dossier.Documents.Any(d => d.Document.Uuid.Equals(id, StringComparison.OrdinalIgnoreCase))
                && !data.Retentions.Any(r => r.Document.Uuid == id))
                throw new ArgumentException("UUID no cargado.");
            var include = source["Include"] switch { "Sí" => true, "No" => false, _ => (bool?)null };
            // Validation follows the mapping, so an entry such as "sí" in lowercase is rejected
            // rather than treated as no decision.
            if (source["Include"] is not ("" or "Sí" or "No")) throw new ArgumentException("Incluir debe ser Sí, No o vacío.");
            var decision = new PreloadSourceDecision
            {
                Uuid = id, Include = include,
                PuePaymentDate = source["Date"].Length == 0
                    ? null
                    : DateTime.ParseExact(source["Date"], "yyyy-MM-dd", CultureInfo.InvariantCulture),
                PueExchangeRate = source["Fx"].Length == 0 ? null : Number(source["Fx"]),
                Support = source["Support"]
            };
            // Support is required. An empty Fx leaves the rate null and passes, while a rate of 0
            // or below is rejected.
            if (string.IsNullOrWhiteSpace(decision.Support)
                || (decision.PueExchangeRate is not null && decision.PueExchangeRate <= 0))
                throw new ArgumentException("Soporte obligatorio/conversión positiva.");
            // Replacing by UUID keeps at most one decision per source document.
            capture.SourceDecisions.RemoveAll(x => x.Uuid.Equals(id, StringComparison.OrdinalIgnoreCase));
            capture.SourceDecisions.Add(decision);
            // The source facts changed, so the reviews of every period are cleared and must be
            // redone.
            foreach (var period in capture.Periods.Values) period.Reviews.Clear();
            PreloadCaptureWorkflow.Log(capture, context.Taxpayer.Month, "Decisión fuente", id,
                "Hecho externo; no altera XML", decision.Support!);
        });
    }

    private void ClaimOwner()
    {
        if (context is null || capture is null) return;
        if (!LicensingAccess.EnsureWork(Owner, context.Taxpayer.Rfc)) return;
        try
        {
            var open = OpenCaptures?.Invoke() ?? new[] { new PreloadOpenCapture(context, capture) };
            var state = store.InspectVatOwner(context, open);
            // When this profile already owns VAT, the view only shows the history and writes
            // nothing.
            if (state.Previous == context.Key)
            {
                Details("Responsable IVA actual", $"{context.Key} ya es responsable de este RFC/ejercicio en los cinco perfiles nuevos. 601 conserva su expediente independiente. No se modificó el registro.\n"
                    + string.Join("\n", store.VatOwnerHistory(context).Select(h => $"{h.At:yyyy-MM-dd}: {h.Previous} → {h.Current}; {h.Reason}; {h.Support}")));
                return;
            }
            // Blocks reported by the inspection stop a rectification before any values are asked
            // for.
            if (state.Previous != context.Key && state.Blocks.Count > 0)
            {
                Details("Rectificación IVA bloqueada", state.Details); return;
            }
            // The default reason depends on whether an owner was chosen before: an empty previous
            // key means an initial choice.
            var values = Editor($"Elegir / rectificar IVA: {(state.Previous.Length == 0 ? "sin elegir" : state.Previous)} → {context.Key}",
                ("Reason", "Motivo (cinco perfiles nuevos; 601 independiente)", state.Previous.Length == 0 ? "Elección inicial" : "Rectificación de elección errónea"),
                ("Support", "Soporte de integración IVA y revisión de expedientes", string.Empty));
            if (values is null) return;
            // Order matters: the store records the change first, then other views are notified,
            // then this capture is refreshed and marked dirty.
            var changed = store.CorrectVatOwner(context, values["Reason"], values["Support"], open);
            VatOwnerChanged?.Invoke();
            ReviewVatOwner();
            dirty = true;
            Details("Responsable IVA registrado; revisar expedientes", changed.Details + "\nHistorial cifrado conservado. Recuperar los expedientes afectados invalida sus revisiones, sin borrar cifras ni lotes. Guardar tras revisar.");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
            status.Text = ex.Message;
            Details("Responsable IVA: revisión pendiente", ex.Message);
        }
    }

    private void VatCredit()
    {
        // Rental profile 606 uses its own manual-capture permission check; every other profile
        // uses the general one.
        if (!(profile == PreloadProfile.Rental606 ? RentalManualAllowed() : ProfileManualAllowed())) return;
        if (capture is null || context is null) return;
        var v = Editor("Saldo IVA declarado: lote y aplicación",
            ("Origin", "Periodo origen yyyy-MM anterior al actual", string.Empty),
            ("Amount", "Saldo declarado original", string.Empty),
            ("Prior", "Aplicado antes del ejercicio", "0"),
            ("Current", "Asignar a este mes; repetir origen agrega/actualiza asignación", string.Empty),
            ("Refund", "Solicitado en devolución: Sí / No", "No"),
            ("Support", "Declaración origen/acuses/control remanente", string.Empty));
        if (v is null) return;
        Mutation(() =>
        {
            var origin = v["Origin"];
            // The origin must parse as "yyyy-MM"; ordinal comparison of such strings matches date
            // order, so it must also be strictly earlier than the taxpayer's current month.
            if (!DateTime.TryParseExact(origin, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) || string.CompareOrdinal(origin, context.Taxpayer.Period) >= 0) throw new ArgumentException("Origen anterior al periodo actual.");
            var amount = Number(v["Amount"]);
            if (amount <= 0) throw new ArgumentException("Saldo inválido.");
            // Lots are keyed by origin month. Adding a new origin relabels every existing lot as
            // "96 previos" before the new lot is appended.
            var lot = capture.VatCreditLots.FirstOrDefault(x => x.Origin == origin);
            if (lot == null)
            {
                foreach (var item in capture.VatCreditLots) item.Status = "96 previos";
                lot = new PreloadVatCreditLot { Origin = origin };
                capture.VatCreditLots.Add(lot);
            }
            lot.Amount = amount;
            // A blank Prior counts as 0. Parsing uses the invariant culture, so "1,200.50" becomes
            // 1200.50.
            lot.AppliedBeforeYear = decimal.Parse(v["Prior"].Length == 0 ? "0" : v["Prior"], NumberStyles.Number, CultureInfo.InvariantCulture);
            // Only these three spellings request a refund; any other text means no.
            lot.RefundRequested = v["Refund"] is "Sí" or "SÍ" or "sí";
            lot.Support = Support(v["Support"], "Soporte de saldo"); NormalizeVat(capture);
            if (v["Current"].Length != 0)
            {
                if (v["Current"] != context.Taxpayer.Period) throw new ArgumentException("Solo se captura el periodo actual.");
                // A lot already marked as fully absorbed cannot be given another manual
                // allocation.
                if (lot.Status == "19 deducible por PUE") throw new ArgumentException("Periodo sin decisión manual por ingreso PUE.");
                var liability = PreloadVatComputation.EffectiveLiability(capture, v["Current"]);
                // The applied amounts of this month's lots (the edited one and those already applied
                // to this month) are reset and recomputed from scratch, so repeating an origin
                // replaces the earlier allocation instead of adding to it. Lots applied to another
                // month keep that month's application.
                var pool = capture.VatCreditLots.Where(x => x == lot || x.Current == v["Current"]).OrderBy(x => x.Origin).ToArray();
                foreach (var item in pool) item.AmountApplied = 0;
                // Example: a liability of 1000 with pool lots whose Remaining is 600 and 700, in
                // origin order. The first takes 600, leaving 400; the second takes 400, leaving 0.
                // A liability of 0 or less applies nothing and leaves left equal to the liability,
                // so a liability of exactly 0 also yields the absorbed status.
                decimal left = liability;
                if (liability > 0)
                {
                    foreach (var item in pool)
                    {
                        decimal take = Math.Min(left, item.Remaining); item.AmountApplied += take; left -= take;
                        if (left == 0) break;
                    }
                }
                lot.Current = v["Current"]; lot.Status = left == 0 ? "19 deducible por PUE" : $"Pendiente ${left:F2}";
                // A fully absorbed lot cannot stay flagged for refund.
                if (left == 0) lot.RefundRequested = false;
                lot.Support = Support(v["Support"], "Soporte de aplicación");
            }
            NormalizeVat(capture);
            PreloadCaptureWorkflow.Log(capture, context.Taxpayer.Month, "172-180 saldo", origin, lot.Status, lot.Support);
        });
    }

    private void RentalExcess()
    {
        if (!(profile == PreloadProfile.Rental606 ? RentalManualAllowed() : ProfileManualAllowed())) return;
        if (capture is null || context is null) return;
        var v = Editor("Exceso 606 mismo ejercicio",
            ("Origin", "Periodo origen yyyy-MM", string.Empty),
            ("Amount", "Exceso deducible original sustentado", string.Empty),
            ("Current", "Asignar a este mes; repetir origen actualiza aplicación", string.Empty),
            ("Support", "Cálculo origen/control remanente", string.Empty));
        if (v is null) return;
        Mutation(() =>
        {
            var origin = v["Origin"];
            // The origin must be a valid yyyy-MM in the taxpayer's own year and strictly before
            // the current period. For example, with a current period of 2024-05, both 2024-01 and
            // 2024-04 are accepted, while 2023-12 is rejected.
            if (!DateTime.TryParseExact(origin, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) || origin.Substring(0,4) != context.Taxpayer.Year.ToString(CultureInfo.InvariantCulture) || string.CompareOrdinal(origin, context.Taxpayer.Period) >= 0) throw new ArgumentException("Origen del mismo ejercicio anterior.");
            var amount = Number(v["Amount"]); if (amount <= 0) throw new ArgumentException("Exceso inválido.");
            var lot = capture.RentalCarryforwards.FirstOrDefault(x => x.Origin == origin);
            // Unlike VAT credit lots, adding a new origin here leaves existing carryforwards
            // unchanged.
            if (lot == null) { lot = new PreloadRentalCarryforward { Origin = origin }; capture.RentalCarryforwards.Add(lot); }
            lot.Amount = amount; lot.Support = Support(v["Support"], "Soporte de exceso");
            if (v["Current"].Length != 0)
            {
                if (v["Current"] != context.Taxpayer.Period) throw new ArgumentException("Solo se captura el periodo actual.");
                // The excess can be assigned only when the current period exists and its
                // rental income (IsrIncome) is positive. A missing period counts as zero.
                if ((capture.Periods.ContainsKey(context.Taxpayer.Month) ? ResultMetric("IsrIncome") ?? 0m : 0m) <= 0) throw new ArgumentException("Falta ingreso arrendamiento actual.");
                lot.Current = v["Current"]; lot.Status = "Aplicable"; lot.Support = Support(v["Support"], "Soporte de exceso");
            }
            // The VAT normalization also runs after a rental edit, and the log records the lot's
            // status, which stays as it was unless a current month was assigned.
            NormalizeVat(capture);
            PreloadCaptureWorkflow.Log(capture, context.Taxpayer.Month, "Exceso 606", origin, lot.Status, lot.Support);
        });
    }
}
