/*
 * Builds a plain-text, Spanish-language reconciliation report for one dossier by appending to a
 * single StringBuilder in a fixed section order. The sections are disclaimers with cash-flow and
 * coverage summaries, then each REP payment relation with its origin invoice, then coverage for
 * every imported document, then manually captured payment evidence, then user-confirmed manual-REP
 * links, and finally three ledger descriptions. Documents are matched by UUID with case ignored
 * throughout. DescribeSat supplies each document's SAT status line, and it uses the stored query
 * history only when that history carries the same UUID and XML hash as the document.
 */
using System.Text;

namespace ControlCfdiFiscal.Core;

public static class PaymentReconciliationReport
{
    public static string Build(Dossier dossier)
    {
        ArgumentNullException.ThrowIfNull(dossier);
        // A lookup rather than a dictionary keeps every document that shares a UUID, so repeated
        // UUIDs do not throw here and can be reported as duplicates when origins are resolved
        // below.
        var byUuid = dossier.Documents
            .ToLookup(x => x.Document.Uuid, StringComparer.OrdinalIgnoreCase);
        var report = new StringBuilder();
        report.AppendLine($"Conciliación documental de pagos · {dossier.Profile.Period}");
        report.AppendLine("NO es una memoria de impuestos. Ningún importe de esta vista se transfiere a la calculadora.");
        report.AppendLine("FechaPago determina la clasificación mostrada; no la emisión del REP. Detalle en moneda del documento relacionado, sin conversión. El resumen agrupa únicamente parejas manual-REP confirmadas por moneda y dirección.");
        report.AppendLine("Todos los registros requieren revisión fiscal y de estatus SAT. Tener la factura no autoriza el cálculo automático.");
        report.AppendLine("Evidencia SAT local: no se realiza una consulta nueva. Las fechas UTC indican cuándo se obtuvo la respuesta, no vigencia garantizada hoy.");
        report.AppendLine();
        report.AppendLine(DocumentaryCashFlowSummary.Build(dossier).Describe());
        // The coverage diagnostic is built only for profiles that DocumentaryPeriodCoverage
        // supports; any other profile gets a fixed notice instead.
        report.AppendLine(DocumentaryPeriodCoverage.Supports(dossier.Profile)
            ? DocumentaryPeriodCoverage.Build(dossier).Describe()
            : "Diagnóstico de cobertura por periodo no disponible para este perfil: alcance inicial PF 2026, sin determinar régimen.");

        // Flattens every type "P" document into one (REP, payment relation) pair per Payments
        // item. Ties on payment date are broken by REP UUID and then payment number, so the output
        // order is deterministic. The pairs are materialized because they are enumerated for the
        // counts, the loop and the invoice lookup further down.
        var links = dossier.Documents
            .Where(x => x.Document.Type == "P")
            .SelectMany(entry => entry.Document.Payments.Select(link => (entry, link)))
            .OrderBy(x => x.link.Date)
            .ThenBy(x => x.entry.Document.Uuid, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.link.PaymentNumber)
            .ToArray();
        // Both counts use the same Profile.Contains test, one negated, so in-period plus
        // out-of-period always equals the total.
        report.AppendLine($"Relaciones REP: {links.Length}; en periodo: {links.Count(x => dossier.Profile.Contains(x.link.Date))}; fuera de periodo: {links.Count(x => !dossier.Profile.Contains(x.link.Date))}.");
        foreach (var (rep, link) in links)
        {
            report.AppendLine();
            report.AppendLine($"{link.Date:yyyy-MM-dd HH:mm:ss} · {(dossier.Profile.Contains(link.Date) ? "EN PERIODO" : "FUERA DE PERIODO")} · {rep.Document.Direction(dossier.Profile)}");
            report.AppendLine($"REP: {rep.Document.Uuid} · Pago {link.PaymentNumber} · Parcialidad {link.Installment}");
            report.AppendLine($"Factura: {link.InvoiceUuid}");
            report.AppendLine($"Pagado: {link.Paid.ToString(System.Globalization.CultureInfo.InvariantCulture)} {link.InvoiceCurrency} · Saldo anterior: {link.PreviousBalance.ToString(System.Globalization.CultureInfo.InvariantCulture)} · Saldo restante: {link.Remaining.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            // Resolves the related invoice through the case-insensitive lookup. Zero matches means
            // the origin is missing and more than one means a duplicate UUID; only exactly one
            // match prints the origin's type and review state.
            ImportedDocument[] origins = byUuid[link.InvoiceUuid].ToArray();
            report.AppendLine(origins.Length == 1
                ? $"Origen localizado · Tipo {origins[0].Document.Type} · Revisión {origins[0].Review}"
                : origins.Length == 0
                    ? "BLOQUEO: falta la factura de origen."
                    : "BLOQUEO: UUID de origen duplicado.");
            report.AppendLine($"Revisión REP: {rep.Review} · USO AUTOMÁTICO NO HABILITADO");
            report.AppendLine("SAT del REP: " + DescribeSat(rep));
            // With duplicate origins, the SAT status of each matching document is printed; with
            // none, this loop adds nothing.
            foreach (ImportedDocument origin in origins)
            {
                report.AppendLine("SAT del origen: " + DescribeSat(origin));
            }
            // Exclusion of either the REP or any of its origins is enough to add the block line.
            if (rep.Review == ReviewState.Excluido || origins.Any(x => x.Review == ReviewState.Excluido))
            {
                report.AppendLine("BLOQUEO: REP u origen excluido de revisión. Se conserva la operación documental, sin habilitar cálculo.");
            }
            // Merges the REP's findings with those of all origins, and Distinct, using Finding's
            // equality, drops repeats. Blocking findings print as BLOQUEO and the rest as AVISO.
            foreach (Finding finding in rep.Findings.Concat(origins.SelectMany(x => x.Findings)).Distinct())
            {
                report.AppendLine((finding.BlocksReview ? "BLOQUEO" : "AVISO") + $" [{finding.Code}] {finding.Message}");
            }
        }
        if (links.Length == 0)
        {
            report.AppendLine("No hay relaciones de pago REP leídas. Esto NO demuestra que no existan cobros o pagos.");
        }
        report.AppendLine();
        report.AppendLine("COBERTURA DOCUMENTAL DEL EXPEDIENTE (todos los meses importados)");
        report.AppendLine("Un vínculo REP localizado no prueba pago válido ni saldo liquidado; puede estar bloqueado, excluido o fuera del periodo.");
        // Indexing an ILookup with a UUID that has no relations yields an empty sequence, so PPD
        // invoices without any REP get a count of 0 instead of an error.
        var links_by_invoice = links.ToLookup(x => x.link.InvoiceUuid, StringComparer.OrdinalIgnoreCase);
        // Covers every document in the dossier regardless of period, ordered by issue date and
        // then UUID.
        foreach (ImportedDocument entry in dossier.Documents.OrderBy(x => x.Document.IssuedAt).ThenBy(x => x.Document.Uuid, StringComparer.OrdinalIgnoreCase))
        {
            CfdiDocument document = entry.Document;
            int relation_count = links_by_invoice[document.Uuid].Count();
            // Switch arms are tried in order, so the zero-relation PPD arm must stay ahead of the
            // general PPD arm. For example, a PPD invoice with 2 relations fails the first arm and
            // prints "PPD: 2 relación(es)…". An income document whose method is neither PPD nor
            // PUE falls to the bare "I" arm.
            string coverage = document.Type switch
            {
                "I" when document.PaymentMethod == "PPD" && relation_count == 0
                    => "PPD: sin REP relacionado localizado. No equivale a no pagado; buscar evidencia y otros periodos.",
                "I" when document.PaymentMethod == "PPD"
                    => $"PPD: {relation_count} relación(es) REP localizada(s); no equivale a conciliación aprobada.",
                "I" when document.PaymentMethod == "PUE"
                    => "PUE: falta conciliar evidencia de cobro/pago; la emisión no determina por sí sola el flujo de efectivo.",
                "I" => "Ingreso con método no resuelto: requiere revisión documental y de cobro/pago.",
                "P" when document.Payments.Count == 0 => "REP sin relaciones de pago leídas: revisar XML y limitaciones del lector.",
                "P" => "REP con relaciones detalladas arriba; sin autorización automática.",
                "E" => "Nota de crédito: pendiente conciliar origen, ajustes y efecto en cobros/pagos.",
                "N" => "Nómina: pendiente revisión específica; no se incorpora automáticamente al cálculo.",
                _ => "Tipo fuera de la conciliación de pagos actual; requiere revisión específica."
            };
            report.AppendLine();
            report.AppendLine($"{document.Uuid} · Tipo {document.Type} · Emisión {document.IssuedAt:yyyy-MM-dd} · {document.Direction(dossier.Profile)} · Revisión {entry.Review}");
            report.AppendLine(coverage);
            report.AppendLine("SAT: " + DescribeSat(entry));
            if (entry.Review == ReviewState.Excluido)
            {
                report.AppendLine("BLOQUEO: documento excluido; no habilitar uso automático.");
            }
            // Only blocking findings appear in this section, whereas the REP section above also
            // shows non-blocking ones.
            foreach (Finding finding in entry.Findings.Where(x => x.BlocksReview).Distinct())
            {
                report.AppendLine($"BLOQUEO [{finding.Code}] {finding.Message}");
            }
        }
        report.AppendLine();
        report.AppendLine("Pendientes fuera de esta vista: cobros/pagos sin REP, PUE y evidencia bancaria, notas de crédito, cancelaciones, retenciones, nómina y requisitos de deducibilidad. No acredita integridad del periodo.");

        report.AppendLine();
        report.AppendLine("EVIDENCIA MANUAL CAPTURADA · NO APROBADA PARA IMPUESTOS");
        report.AppendLine("Las referencias son declaraciones del usuario: no se adjuntó ni verificó un comprobante bancario. No sumar a REP: podrían documentar el mismo pago.");
        // ToDictionary throws ArgumentException if two voids share an EvidenceId.
        var manual_voids = dossier.ManualPaymentVoids.ToDictionary(x => x.EvidenceId);
        var manual_comparison = ManualRepComparison.Describe(dossier);
        // The views are materialized once and used twice: for the active-decision map and for the
        // confirmed-links section.
        var manual_decision_views = ManualRepDecisionLedger.Views(dossier).ToArray();
        // Voided decisions are left out. If two non-voided decisions share an EvidenceId,
        // ToDictionary throws.
        var active_decisions_by_evidence = manual_decision_views
            .Where(x => x.State != ManualRepDecisionState.Anulada)
            .ToDictionary(x => x.Decision.EvidenceId);
        // Ordered by declared payment date, with capture time breaking ties.
        foreach (ManualPaymentEvidence manual in dossier.ManualPayments
            .OrderBy(x => x.PaymentDate)
            .ThenBy(x => x.RecordedUtc))
        {
            // A void takes precedence over any decision. Only a ConfirmadaDocumentalmente decision
            // reads as confirmed; any other active state is shown as needing review.
            string manualStatus = manual_voids.TryGetValue(manual.Id, out _)
                ? "ANULADA"
                : active_decisions_by_evidence.TryGetValue(manual.Id, out ManualRepDecisionView? confirmed)
                    ? confirmed.State == ManualRepDecisionState.ConfirmadaDocumentalmente
                        ? "VÍNCULO DOCUMENTAL CONFIRMADO · REVISIÓN FISCAL PENDIENTE"
                        : "VÍNCULO REQUIERE REVISIÓN · USO FISCAL NO HABILITADO"
                    : "SIN VÍNCULO DOCUMENTAL ACTIVO · PENDIENTE DE CONCILIACIÓN";
            report.AppendLine();
            // The period tag uses the user-declared payment date, not the capture time.
            report.AppendLine($"{manual.Id} · {manualStatus} · {(dossier.Profile.Contains(manual.PaymentDate) ? "EN PERIODO" : "FUERA DE PERIODO")}");
            report.AppendLine($"Factura {manual.InvoiceUuid} · Fecha declarada {manual.PaymentDate:yyyy-MM-dd} · {manual.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)} {manual.Currency}");
            report.AppendLine($"Referencia: {manual.Reference} · Nota: {manual.Note} · Registró: {manual.Actor} · UTC {manual.RecordedUtc:O}");
            // The comparison text is looked up per evidence id in the result of
            // ManualRepComparison.Describe.
            report.AppendLine(manual_comparison[manual.Id]);
            // A second lookup in the voids map retrieves the void record so its reason, actor and
            // time can be printed.
            if (manual_voids.TryGetValue(manual.Id, out ManualPaymentVoid? cancellation))
            {
                report.AppendLine($"Anulación local: {cancellation.Reason} · {cancellation.Actor} · UTC {cancellation.RecordedUtc:O}. No cancela el CFDI ante SAT.");
            }
        }
        if (dossier.ManualPayments.Count == 0)
        {
            report.AppendLine("Sin evidencias manuales capturadas.");
        }
        report.AppendLine();
        report.AppendLine("VÍNCULOS DOCUMENTALES CONFIRMADOS POR EL USUARIO · NO DETERMINAN IMPUESTOS");
        // Unlike the active-decision map, this section lists every decision view, including voided
        // ones.
        foreach (ManualRepDecisionView view in manual_decision_views)
        {
            ManualRepDecision decision = view.Decision;
            report.AppendLine($"Vínculo {decision.Id} · {view.State} · Captura {decision.EvidenceId}");
            report.AppendLine($"REP {decision.RepUuid} · Pago {decision.PaymentNumber} · Parcialidad {decision.Installment} · Factura {decision.InvoiceUuid}");
            report.AppendLine($"Confirmó {decision.Actor} · UTC {decision.RecordedUtc:O} · Motivo: {decision.Reason}");
            report.AppendLine(view.Detail);
            // Invalidations and voids are matched to a decision by DecisionId, and each one found
            // adds its own line.
            foreach (ManualRepDecisionInvalidation invalidation in dossier.ManualRepDecisionInvalidations.Where(x => x.DecisionId == decision.Id))
            {
                report.AppendLine($"Revisión requerida desde UTC {invalidation.RecordedUtc:O}: {invalidation.Reason}");
            }
            foreach (ManualRepDecisionVoid cancellation in dossier.ManualRepDecisionVoids.Where(x => x.DecisionId == decision.Id))
            {
                report.AppendLine($"Anuló {cancellation.Actor} · UTC {cancellation.RecordedUtc:O} · Motivo: {cancellation.Reason}");
            }
        }
        // The empty notice depends on the dossier's ManualRepDecisions count, not on the number of
        // views listed.
        if (dossier.ManualRepDecisions.Count == 0)
        {
            report.AppendLine("Sin vínculos confirmados.");
        }

        report.AppendLine();
        // The three ledger descriptions close the report, each appended as returned.
        report.AppendLine(FiscalProposalLedger.Describe(dossier));
        report.AppendLine(CoverageReviewLedger.Describe(dossier));
        report.AppendLine(IvaAllocationLedger.Describe(dossier));
        return report.ToString();
    }

    /// <summary>
    /// Produces a one-line SAT status for a document. It blocks when no query was attempted or when
    /// the history's UUID or XML SHA-256 differ from the document's. Otherwise it describes the
    /// current assessment, adds the last successful response when the latest query failed, and ends
    /// with a BLOQUEO or REVISIÓN tag from SatCalculationPolicy.
    /// </summary>
    private static string DescribeSat(ImportedDocument entry)
    {
        SatQueryHistory? history = entry.SatHistory;
        // The null-conditional covers both a missing history and a history with no attempt.
        if (history?.LatestAttempt is null)
        {
            return "No consultado. BLOQUEO: sin respuesta SAT comprobable para uso automático.";
        }
        // Hashes are compared ignoring case, so upper- and lower-case hex spellings of the same
        // SHA-256 match.
        if (!string.Equals(history.Uuid, entry.Document.Uuid, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(history.XmlSha256, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return "BLOQUEO: historial con identidad distinta; no atribuir su estatus a este XML.";
        }
        SatAssessment current = history.CurrentAssessment;
        // The policy is always asked as if the document had not been included before.
        SatCalculationDecision decision = SatCalculationPolicy.Evaluate(current, includedPreviously: false);
        // Timestamps are converted to UTC before formatting. A null RespondedUtc formats as empty
        // text inside the parentheses.
        string response = current.QueryOutcome == SatQueryOutcome.ConsultaFallida
            ? $"Última consulta fallida ({history.LatestAttempt.CompletedUtc.ToUniversalTime():O}); no hay estatus actualizado."
            : $"Respuesta registrada: {current.DocumentState} ({current.RespondedUtc?.ToUniversalTime():O}).";
        // When the latest attempt failed but an earlier response exists, that response is
        // re-interpreted and labelled as historical only.
        if (current.QueryOutcome == SatQueryOutcome.ConsultaFallida
            && history.LastResponse is not null)
        {
            SatAssessment prior = SatResponseInterpreter.Interpret(history.LastResponse);
            response += $" Última respuesta anterior: {prior.DocumentState} ({history.LastResponse.CompletedUtc.ToUniversalTime():O}); evidencia histórica, no consulta vigente.";
        }
        // Ends with BLOQUEO when the policy blocks automatic use and REVISIÓN otherwise, followed
        // by the policy's reason.
        return response + (decision.BlockAutomaticUse ? " BLOQUEO: " : " REVISIÓN: ") + decision.Reason;
    }
}
