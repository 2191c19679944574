/*
 * Computes the guided 601 income figures from one data snapshot and the year's saved captures.
 * Build gathers three candidates for income of earlier months: summed XML, manual text and the
 * previous month's confirmed total. It picks one by the chosen source and derives the month's
 * income from XML plus edits or adjustments. It then reports one pending message. PriorFingerprint
 * hashes the earlier emitted income XML, so a source choice stored with a different hash is
 * treated as undecided.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ControlCfdiFiscal.Core;

/// <summary>Resultado de fuentes de ingresos de precarga 601.</summary>
public sealed record Pre601GuidedIncome(
    decimal? PriorXml,
    decimal? PriorManual,
    decimal? PriorSaved,
    decimal? PriorEffective,
    decimal? MonthXml,
    decimal? MonthEffective,
    decimal? MonthAdjustment,
    decimal? Accumulated,
    string PriorSource,
    bool OverlapPending,
    string PriorFingerprint,
    string? Pending);

/// <summary>Cálculo puro de ingresos del flujo guiado 601.</summary>
public static class Precarga601GuidedIncome
{
    /// <summary>Suma ingresos XML del mes fiscal.</summary>
    public static decimal? XmlMonth(Precarga601Data d)
    {
        var p = d.Dossier.Profile;
        // Filters by month alone; the year is not compared here.
        return Precarga601Data.Suma(d.Ingresos
            .Where(x => x.Fecha.Month == p.Month)
            .Select(x => x.NetoMxn));
    }

    /// <summary>Huella de XML anteriores del periodo.</summary>
    public static string PriorFingerprint(Precarga601Data d)
    {
        var p = d.Dossier.Profile;
        // Sorting by UUID makes the hash independent of document order, and including each SHA-256
        // means a replaced XML with the same UUID still changes the fingerprint.
        var v = string.Join("|",
            d.Documentos
                .Where(x => x.Tipo == "I" &&
                            x.Sentido == "Emitido" &&
                            x.Fecha.Year == p.Year &&
                            x.Fecha.Month < p.Month)
                .OrderBy(x => x.Uuid, StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Uuid + ":" + x.Sha256));
        // The result is uppercase hexadecimal and is later compared by ordinal equality with the
        // stored fingerprint.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(v)));
    }

    /// <summary>Construye fuentes, efectivo y validaciones del mes.</summary>
    public static Pre601GuidedIncome Build(Precarga601Data d, Pre601YearCapture y)
    {
        var p = d.Dossier.Profile;
        var m = y.Period(p.Month);
        var priorDocs = d.Ingresos.Where(x => x.Fecha.Month < p.Month).ToArray();
        // January has no earlier months, so prior XML income is zero; for later months the loop
        // below may still turn this value into null.
        var priorXml = p.Month == 1 ? 0m : priorDocs.Length == 0 ? 0m : Precarga601Data.Suma(priorDocs.Select(x => x.NetoMxn));
        if (p.Month > 1)
        {
            // Each earlier month needs either an income XML or a saved confirmation of zero income,
            // whose accumulated total then equals the XML income of the months before it; any
            // other gap makes prior XML income unknown (null), never a partial sum.
            for (var q = 1; q < p.Month; q++)
            {
                if (priorDocs.Any(x => x.Fecha.Month == q))
                {
                    continue;
                }
                if (y.Periods.TryGetValue(q, out var withoutXml) &&
                    withoutXml.IncomeConfirmed &&
                    withoutXml.ConfirmedAccumulatedIncome == Precarga601Data.SumaConCero(priorDocs.Where(x => x.Fecha.Month < q).Select(x => x.NetoMxn)))
                {
                    continue;
                }
                priorXml = null;
                break;
            }
        }
        // Marking prior income as not applicable forces zero; otherwise the parsed text is used,
        // which may be null.
        var priorManual = m.PriorIncomeNoApply ? 0m : Pre601ConceptAmounts.Parse(m.PriorIncomeText, false);
        decimal? priorSaved = null;
        if (p.Month > 1 && y.Periods.TryGetValue(p.Month - 1, out var prior) && prior.IncomeConfirmed)
        {
            priorSaved = prior.ConfirmedAccumulatedIncome;
        }
        var fingerprint = PriorFingerprint(d);
        var source = m.PriorIncomeSource;
        if (p.Month == 1)
        {
            source = "xml";
        }
        else if (source.Length == 0 && priorXml != null && priorManual == null && m.XmlLoadMode == "multi")
        {
            source = "xml";
        }
        // Overlap reopens the choice when both XML and manual amounts exist and no source is
        // chosen or the stored fingerprint no longer matches, for example a source saved before
        // another earlier-month XML was added.
        var overlap = p.Month > 1 && priorXml != null && priorManual != null &&
                      (source.Length == 0 || !string.Equals(m.PriorSourceFingerprint, fingerprint, StringComparison.Ordinal));
        var effective = overlap ? null :
            string.Equals(source, "xml", StringComparison.Ordinal) ? priorXml :
            string.Equals(source, "manual", StringComparison.Ordinal) ? priorManual :
            string.Equals(source, "saved", StringComparison.Ordinal) ? priorSaved : null;
        var monthXml = XmlMonth(d);
        var adjustment = m.ConceptEdits.GetValueOrDefault("ISR.MonthIncome");
        var hasConceptTotal = m.ConceptEdits.ContainsKey("ISR.Income");
        var month = monthXml;
        // Manual edits and adjustments apply only when IsrXmlMode is false; otherwise the month
        // stays at its XML sum.
        if (m.IsrXmlMode == false)
        {
            if (adjustment is not null)
            {
                month = Pre601ConceptAmounts.Effective(m.ConceptEdits, "ISR.MonthIncome", monthXml, true);
            }
            else if (monthXml is not null)
            {
                month = monthXml + Precarga601Workflow.ActiveAdjustments(y, p.Month)
                    .Where(x => x.Month == p.Month)
                    .Sum(x => x.Amount);
            }
        }
        // Example: XML 10,000 and month 10,500 give an adjustment of 500; with no XML but an edit,
        // the whole edited amount counts as the adjustment.
        var monthAdjustment = month is not null && monthXml is not null
            ? month - monthXml
            : adjustment is not null ? month : null;
        string? pending = null;
        if (hasConceptTotal)
        {
            pending = "La captura acumulada anterior de V55 se conserva; revisa el importe antes de elegir una sola fuente.";
        }
        // Later messages replace the concept-total note, so it shows only when nothing else is
        // pending; overlap outranks missing prior income, which outranks missing month income.
        if (overlap)
        {
            pending = "Hay XML y captura para los meses anteriores: compara y elige una sola fuente.";
        }
        else if (effective is null)
        {
            pending = "Faltan los ingresos acumulados hasta " +
                      new DateTime(p.Year, p.Month, 1).AddMonths(-1).ToString("MMMM yyyy", CultureInfo.GetCultureInfo("es-MX")) +
                      ". Elige fuente o captura el importe.";
        }
        else if (month is null)
        {
            pending = "Faltan ingresos del mes: carga XML o captura importe; vacío no equivale a cero.";
        }
        // Example: effective 40,000 plus month 10,500 gives 50,500; a missing part, an overlap or
        // a kept concept total leaves it null rather than a partial sum.
        var accumulated = effective is null || month is null || overlap || hasConceptTotal ? null : effective + month;
        return new Pre601GuidedIncome(priorXml, priorManual, priorSaved, effective, monthXml, month, monthAdjustment, accumulated, source, overlap, fingerprint, pending);
    }
}

/// <summary>Contrato de un mes de ingresos.</summary>
public sealed record Pre601IncomeMonth(string Periodo, int CfdiIngresos, decimal? NetoMxn, string Uuids, string Estado);
