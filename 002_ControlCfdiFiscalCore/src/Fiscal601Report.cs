/*
 * Builds a twelve-month snapshot for a 601 report from one selected month's data, inputs and
 * result plus a year of saved captures. It also defines the cell, row and sheet records that
 * report sheets are laid out with. Build reruns extraction for every other month over the same
 * documents and outcomes. It reuses a saved period capture only while its income, VAT and payroll
 * fingerprints still match the rebuilt data, turning it into inputs through FromCapture and
 * recalculating. Other months keep null inputs and result.
 */
using System.Globalization;
using System.Text.Json;

namespace ControlCfdiFiscal.Core;

public sealed record Fiscal601ReportSnapshot(TaxpayerProfile Profile, Fiscal601Month Selected, IReadOnlyList<Fiscal601Month> Months, Pre601YearCapture Captures, Fiscal601ReportOptions Options, DateTimeOffset Created)
{
    /// <summary>
    /// Validates the capture against the profile first, so a capture from another context fails
    /// before any month is built.
    /// </summary>
    public static Fiscal601ReportSnapshot Build(Precarga601Data d, Precarga601Inputs i, PreResult r, Pre601YearCapture year, Fiscal601ReportOptions? options = null)
    {
        Precarga601Workflow.ValidateContext(year, d.Dossier.Profile);
        // The JSON round trip gives the snapshot its own copy of the capture, so later edits to
        // the caller's object do not change it.
        var safeYear = JsonSerializer.Deserialize<Pre601YearCapture>(JsonSerializer.Serialize(year))!;
        var months = new List<Fiscal601Month>();
        for (int m = 1; m <= 12; m++)
        {
            var scope = d;
            // The selected month keeps the caller's data as is. Every other month gets a fresh
            // dossier with only the month changed, holding the same documents and outcomes.
            if (m != d.Dossier.Profile.Month)
            {
                var dossier = new Dossier { Profile = d.Dossier.Profile with { Month = m } };
                dossier.Documents.AddRange(d.Dossier.Documents);
                dossier.Outcomes.AddRange(d.Dossier.Outcomes);
                scope = Precarga601Extraction.Build(dossier);
            }
            var has = scope.Documentos.Any(x => x.Tipo is "I" or "E" && scope.Dossier.Profile.Contains(x.Fecha)) || scope.Pagos.Count > 0 || scope.Nomina.Count > 0;
            Precarga601Inputs? monthInputs = null; PreResult? monthResult = null;
            // A saved capture is trusted only if all three hashes still match. If any document
            // changed since capture, the month is left without inputs or result instead of showing
            // stale figures.
            if (m == d.Dossier.Profile.Month) { monthInputs = i; monthResult = r; }
            else if (safeYear.Periods.TryGetValue(m, out var pp) && pp.IncomeFingerprint == Precarga601Workflow.IncomeHash(scope) && pp.VatFingerprint == Precarga601Workflow.VatHash(scope) && pp.PayrollFingerprint == Precarga601Workflow.PayrollHash(scope))
            { monthInputs = FromCapture(scope, safeYear, pp); monthResult = Precarga601Rules.Calculate(scope, monthInputs); }
            months.Add(new Fiscal601Month(m, scope, monthInputs, monthResult, has));
        }
        // Months are numbered from 1 in the list, so month 3 is read from index 2. Missing options
        // default to both flags false.
        return new Fiscal601ReportSnapshot(d.Dossier.Profile, months[d.Dossier.Profile.Month - 1], months, safeYear, options ?? new Fiscal601ReportOptions(false, false), DateTimeOffset.UtcNow);
    }
    static Precarga601Inputs FromCapture(Precarga601Data d, Pre601YearCapture y, Pre601PeriodCapture p)
    {
        // Annual keys read from the year's fields and all others from the period's fields. A
        // missing or unparsable value gives null, not zero.
        decimal? MonthDecimal(string key) => decimal.TryParse((Precarga601Workflow.AnnualKeys.Contains(key) ? y.AnnualFields : p.Fields).GetValueOrDefault(key, "").Trim(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x) ? x : null;
        decimal? Edited(string key, decimal? value, bool enabled) => Pre601ConceptAmounts.Effective(p.ConceptEdits, key, value, enabled);
        bool xml = p.IsrXmlMode ?? false, vat = p.VatXmlMode ?? false;
        // In XML mode the captured amount is replaced by 0 and editing is passed as disabled.
        // Otherwise the parsed capture and an enabled flag are handed on.
        decimal? EditableXml(string key, string editKey) => Edited(editKey, xml ? 0 : MonthDecimal(key), !xml);
        decimal? EditableVat(string key, string editKey) => Edited(editKey, vat ? 0 : MonthDecimal(key), !vat);
        var guide = Precarga601GuidedIncome.Build(d, y);
        var evidence = p.Fields.GetValueOrDefault("Evidence", "");
        var vatEvidence = p.Fields.GetValueOrDefault("EvidenceIva", "");
        // A missing or non-numeric CoefYear leaves the coefficient year null.
        int? coefYear = int.TryParse(y.AnnualFields.GetValueOrDefault("CoefYear"), out var cy) ? cy : null;
        return new Precarga601Inputs(guide.Accumulated, MonthDecimal("Coef"), coefYear, y.AnnualFields.GetValueOrDefault("CoefSource", ""), EditableXml("Ptu", "ISR.PtuCapture"), EditableXml("Advances", "ISR.Advances"), EditableXml("Losses", "ISR.Losses"), EditableXml("Previous", "ISR.Previous"), EditableXml("Art54", "ISR.Art54"), EditableXml("OtherIsr", "ISR.OtherIsr"), EditableVat("VatAdjustment", "IVA.VatAdjustment"), EditableVat("VatCharges", "IVA.VatCharges"), EditableVat("VatCredits", "IVA.VatCredits"), evidence, false, p.NoPayroll)
        {
            RevisadoIsr = !xml && p.IsrReviewed && (p.IncomeConfirmed || p.ConceptEdits.ContainsKey("ISR.Income")),
            RevisadoIva = !vat && p.VatReviewed,
            RevisadoNomina = p.PayrollReviewed,
            UsarIsrXmlSinAjustes = xml,
            ModoIsrOrigen = p.IsrModeOrigin,
            UsarIvaXmlSinAjustes = vat,
            ModoIvaOrigen = p.VatModeOrigin,
            RevisionManualIsrConservada = p.IsrReviewed,
            ConfirmacionIngresosConservada = p.IncomeConfirmed,
            NominalManualConservado = guide.Accumulated,
            RevisionManualIvaConservada = p.VatReviewed,
            NominalXml = Precarga601Workflow.XmlIncome(d),
            NominalOrigen = "Antecedente " + guide.PriorSource + " + mes; cobertura por revisar",
            SinIvaTrasladado = p.NoApply.Contains("NoVatOut"),
            SinIvaAcreditable = p.NoApply.Contains("NoVatCredit"),
            SinRetencionIvaClientes = p.NoApply.Contains("NoVatClient"),
            SinRetencionIvaProveedores = p.NoApply.Contains("NoVatSupplier"),
            CapturasIsrConservadas = new Dictionary<string, string>(p.Fields), CapturasIvaConservadas = new Dictionary<string, string>(p.Fields),
            AjustesIngresos = [.. y.IncomeAdjustments.Where(a => a.Month <= p.Month)],
            AnulacionesAjustes = [.. y.AdjustmentVoids],
            HistorialCapturas = [.. y.History.Where(x => string.CompareOrdinal(x.Period, d.Dossier.Profile.Period) <= 0)],
            ConceptEdits = p.ConceptEdits,
            PayrollXmlMode = p.PayrollXmlMode,
            PriorIncomeSource = guide.PriorSource,
            PriorIncome = guide.PriorEffective,
            MonthIncomeXml = guide.MonthXml,
            MonthIncomeEffective = guide.MonthEffective,
            MonthIncomeAdjustment = guide.MonthAdjustment
        };
    }
    /// <summary>
    /// Voided adjustments are skipped. With amounts 100, -30 and -20 (the -20 voided), increases
    /// give 100 and decreases give 30, returned as a positive sum.
    /// </summary>
    public decimal RegisteredAdjustment(int month, bool increases) => Captures.IncomeAdjustments.Where(a => a.Month == month && (increases ? a.Amount > 0 : a.Amount < 0) && !Captures.AdjustmentVoids.Any(v => v.Id == a.Id)).Sum(a => increases ? a.Amount : -a.Amount);
}

internal sealed record Fiscal601Formula(string Text, object? Cached);
internal sealed record Fiscal601Cell(object? Value, string? Location = null, bool Coefficient = false);
internal sealed record Fiscal601Row(Fiscal601RowKind Kind, IReadOnlyList<Fiscal601Cell> Cells, bool Merge = false);
/// <summary>
/// Rows are kept in insertion order. The first four rows are frozen unless another count is given.
/// </summary>
internal sealed class Fiscal601Sheet(string name, int columns, int frozenRows = 4)
{
    internal string Name = name; internal int Columns = columns; internal int FrozenRows = frozenRows; internal List<Fiscal601Row> Rows = [];
    /// <summary>
    /// Values that are already cells are kept with their location and coefficient flag. Any other
    /// value is wrapped in a plain cell.
    /// </summary>
    internal void Add(Fiscal601RowKind kind, params object?[] values) => Rows.Add(new Fiscal601Row(kind, [.. values.Select(x => x is Fiscal601Cell c ? c : new Fiscal601Cell(x))]));
    /// <summary>
    /// Adds a single-cell row marked for merging, used for lines of free text.
    /// </summary>
    internal void Text(Fiscal601RowKind kind, string text) => Rows.Add(new Fiscal601Row(kind, [new Fiscal601Cell(text)], true));
}
