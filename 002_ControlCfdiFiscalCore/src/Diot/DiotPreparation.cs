/*
 * Builds the monthly DIOT projection for one dossier by merging reviewed XML-derived rows with
 * manually captured operations. Each candidate passes gate checks; any failure becomes a DiotIssue
 * instead of a contribution. Build walks the extracted sources, then the manual operations, and
 * sends survivors through Add or AddCredit, which map amounts into numbered boxes. Contributions
 * are grouped by RecordKey into DiotRecords carrying summed totals and a content fingerprint.
 * Global-supplier limits and per-record TXT validation run last, so the projection reports every
 * problem at once instead of stopping at the first.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.Core.Diot;

public static class DiotPreparation
{
    /// <summary>
    /// Returns the creditable part of a VAT amount, e.g. vat 160 with share 0.25 gives 40; a
    /// negative VAT or a share outside 0..1 throws.
    /// </summary>
    public static decimal ProportionalCredit(decimal vat, decimal share)
    {
        if (vat < 0 || share is < 0 or > 1) throw new ArgumentException("IVA/proporción fuera de rango.");
        return vat * share;
    }

    /// <summary>
    /// Allowed operation codes per third-party type; Add and AddCredit reject a third-party type
    /// missing here or an operation not in its list.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Operations = new Dictionary<string, string[]>
    {
        ["04"] = ["02", "03", "06", "08", "85"],
        ["05"] = ["02", "03", "07"],
        ["15"] = ["87"]
    };

    /// <summary>
    /// Filled during type initialization, so a missing resource throws when the class is first
    /// used, not on each lookup.
    /// </summary>
    public static readonly IReadOnlySet<string> Countries = LoadCountries();

    private static HashSet<string> LoadCountries()
    {
        using var resource = typeof(DiotPreparation).Assembly.GetManifestResourceStream("Diot.Countries2025")
                       ?? throw new InvalidOperationException("Catálogo de países DIOT no disponible.");
        using var reader = new StreamReader(resource, Encoding.UTF8);
        // A null separator splits on any whitespace; the set is ordinal, so a country code only
        // matches in its exact case.
        return reader.ReadToEnd().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// RFC, foreign id and country are upper-cased but third-party type and operation are not, so
    /// "abc" and "ABC" merge into one record; e.g. ("04","85","abc","","") gives "04~85~ABC~~".
    /// </summary>
    public static string RecordKey(string third, string op, string rfc, string foreignId, string country)
    { var f = new[] { third, op, rfc.ToUpperInvariant(), foreignId.ToUpperInvariant(), country.ToUpperInvariant() }; return string.Join("~", f); }

    /// <summary>
    /// Because the record fingerprint is part of the key, any change to a record's contributing
    /// sources or amounts produces a different key for each of its fields.
    /// </summary>
    public static string OverrideKey(DiotRecord r, int field) => $"{r.Key}~{r.Fingerprint}~{field}";

    public static DiotProjection Build(Dossier dossier, DiotYearCapture year)
    {
        // Multiplier applied to MXN amounts so the currency formula stays uniform; conversion is
        // then an identity.
        const decimal MxnRate = 1m;
        // The capture must belong to the same RFC and year as the dossier profile; otherwise
        // nothing is projected and an ArgumentException is thrown.
        var profileError = dossier.Profile.Validate();
        if (profileError is not null || year.Rfc != dossier.Profile.Rfc || year.Year != dossier.Profile.Year)
            throw new ArgumentException(profileError ?? "La captura DIOT no corresponde al RFC/ejercicio.");
        var period = year.Period(dossier.Profile.Month);
        var sources = DiotExtraction.Build(dossier);
        var included = new List<DiotContribution>();
        var issues = new List<DiotIssue>();
        // A coverage review only counts while the stored fingerprint still matches the current
        // sources; a mismatch is reported but does not block the build.
        if (period.CoverageConfirmed && period.CoverageFingerprint != DiotExtraction.CoverageFingerprint(dossier))
            issues.Add(new DiotIssue("COBERTURA", "Las fuentes XML cambiaron desde la revisión de cobertura; comprueba lo agregado o retirado."));
        foreach (var row in sources)
        {
            // Every XML row needs its own decision keyed by row.Key; without one the row is
            // excluded.
            if (!period.Decisions.TryGetValue(row.Key, out var d)) { issues.Add(new DiotIssue(row.Key, $"{row.SupplierName}: falta revisión por grupo de pago, tercero, operación e IVA.")); continue; }
            // The decision was taken against a specific source hash, so any change in the XML,
            // payment complement or classification invalidates it.
            if (d.SourceHash != row.SourceHash)
            {
                issues.Add(new DiotIssue(row.Key, $"{row.SupplierName}: XML, REP o clasificación de origen cambiaron; renovar revisión afectada."));
                continue;
            }
            // PPD invoices and credit notes marked as unpaid this period are dropped silently once
            // reviewed; until then they raise an issue.
            if ((row.Origin.StartsWith("Factura PPD", StringComparison.Ordinal) || row.Origin == "Nota de crédito") && d.NoPaymentInPeriod == true)
            {
                if (d.Reviewed) continue;
                issues.Add(new DiotIssue(row.Key, $"{row.SupplierName}: ausencia de pago o efecto pendiente de confirmar.")); continue;
            }
            // Credit notes never reach Add; they need a linked invoice, known base and VAT, an
            // in-period manual date, a payment reference, and full confirmation before AddCredit
            // reverses amounts.
            if (row.Origin == "Nota de crédito")
            {
                if (row.InvoiceUuid.Length == 0 || row.State.Contains("sin factura", StringComparison.OrdinalIgnoreCase) || row.BaseMxn is null || row.VatMxn is null ||
                    d.ManualPaidDate is not { } creditDate || !dossier.Profile.Contains(creditDate) ||
                    string.IsNullOrWhiteSpace(d.PaymentReference) || !d.PaymentConfirmed || !d.Reviewed || d.FiscalEffectsConfirmed is null)
                { issues.Add(new DiotIssue(row.Key, $"{row.SupplierName}: nota de crédito requiere factura relacionada, fecha/soporte de devolución o descuento y revisión individual.")); continue; }
                AddCredit(row, d, included, issues); continue;
            }
            // State flags are matched as case-insensitive substrings, so any state text containing
            // these words blocks the row and is echoed as the issue.
            if (row.State.Contains("duplicado", StringComparison.OrdinalIgnoreCase) || row.State.Contains("incompatible", StringComparison.OrdinalIgnoreCase) ||
                row.State.Contains("incompleta", StringComparison.OrdinalIgnoreCase) || row.Origin == "REP sin IVA DR" || row.State.Contains("tasas mixtas", StringComparison.OrdinalIgnoreCase))
            { issues.Add(new DiotIssue(row.Key, $"{row.SupplierName}: {row.State}")); continue; }
            // Manual fields override only closed extraction facts; supplier, tax identity and document remain XML-derived.
            DateTime? paid = row.Origin.StartsWith("Factura PPD", StringComparison.Ordinal) ? d.ManualPaidDate : row.PaidDate;
            decimal? bs = row.Origin.StartsWith("Factura PPD", StringComparison.Ordinal) ? d.ManualBaseMxn : row.BaseMxn;
            decimal? iv = row.Origin.StartsWith("Factura PPD", StringComparison.Ordinal) ? d.ManualVatMxn : row.VatMxn;
            // Only PPD rows must carry a manual VAT and payment reference; other rows may arrive
            // with a null VAT, which Add later rejects only for the VAT-bearing boxes.
            if (paid is null || !dossier.Profile.Contains(paid.Value) || bs is null ||
                (row.Origin.StartsWith("Factura PPD", StringComparison.Ordinal) && (string.IsNullOrWhiteSpace(d.PaymentReference) || d.ManualVatMxn is null)))
            { issues.Add(new DiotIssue(row.Key, $"{row.SupplierName}: fecha, base, IVA o soporte del pago del periodo pendientes.")); continue; }
            // Payment confirmation, review and a fiscal-effects choice are required for every
            // included row, so the Value read on the next line cannot be null.
            if (!d.PaymentConfirmed || !d.Reviewed || d.FiscalEffectsConfirmed is null) { issues.Add(new DiotIssue(row.Key, $"{row.SupplierName}: pago efectivo y tratamiento fiscal pendientes de revisión.")); continue; }
            // Classification fields come from the reviewer's decision, while identity and amounts
            // come from the row or its manual overrides.
            Add(row.Key, row.SourceHash, row.SupplierName, row.SupplierRfc, bs.Value, iv, row.WithheldVatMxn, row.Rate, row.Factor, d.ThirdParty, d.Operation, d.ForeignTaxId, d.ForeignName, d.Country, d.ForeignJurisdiction, d.BaseField, d.VatUse, d.CreditVat, d.FiscalEffectsConfirmed.Value, included, issues);
        }

        // Manual operations collide when type, normalized RFC (or foreign id for "05"), document,
        // paid date, payment reference and customs entry all match; every member of a colliding
        // group is flagged, not only the extras.
        var duplicateManual = period.ManualOperations
            .GroupBy(m => string.Join("|", m.ThirdParty, Norm(m.ThirdParty == "05" ? m.ForeignTaxId : m.SupplierRfc), Norm(m.DocumentReference), m.PaidDate?.ToString("yyyy-MM-dd") ?? "", Norm(m.PaymentReference), Norm(m.CustomsEntry)))
            .Where(g => g.Count() > 1).SelectMany(g => g.Select(x => x.Id)).ToHashSet();
        foreach (var m in period.ManualOperations)
        {
            // Manual keys use the GUID in "N" format (32 hex digits, no hyphens); CheckGlobal
            // rebuilds the same key to find these entries.
            var key = "MANUAL:" + m.Id.ToString("N");
            if (duplicateManual.Contains(m.Id)) { issues.Add(new DiotIssue(key, $"{m.SupplierName}: documento y pago manual repetidos; separa parcialidades legítimas con referencias distintas o elimina el duplicado.")); continue; }
            // Manual entries need review, payment confirmation, an in-period date, and document,
            // payment and support references before any amount is considered.
            if (!m.Reviewed || !m.PaymentConfirmed || m.FiscalEffectsConfirmed == null || m.PaidDate == null || !dossier.Profile.Contains(m.PaidDate.Value) ||
                string.IsNullOrWhiteSpace(m.DocumentReference) || string.IsNullOrWhiteSpace(m.PaymentReference) || string.IsNullOrWhiteSpace(m.Support))
                { issues.Add(new DiotIssue(key, $"{(m.SupplierName.Length == 0 ? "Operación sin CFDI" : m.SupplierName)}: documento, pago y revisión manual pendientes.")); continue; }
            // Box 14 takes the customs base already in MXN; other boxes convert, e.g. 100 in a
            // foreign currency at rate 17.5 gives 1750, while MXN keeps 100.
            var conv = m.BaseField == 14 ? m.CustomsBaseMxn : (m.BaseOriginal * (m.Currency == "MXN" ? MxnRate : m.ExchangeRate));
            var cvat = m.BaseField == 14 ? m.CustomsVatMxn : (m.VatOriginal * (m.Currency == "MXN" ? MxnRate : m.ExchangeRate));
            // A foreign currency without a positive rate, or box 14 without a customs entry and
            // VAT, is held back; a null conversion is also caught here.
            if ((m.Currency != "MXN" && m.ExchangeRate is not > 0) || (m.BaseField == 14 && (string.IsNullOrWhiteSpace(m.CustomsEntry) || m.CustomsVatMxn is null)) || conv is null) { issues.Add(new DiotIssue(key, $"{m.SupplierName}: tipo de cambio o base/IVA aduanal y pedimento pendientes.")); continue; }
            // Hashing the whole serialized entry means editing any field changes the record
            // fingerprint downstream.
            var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(m)));
            // The factor is derived from the box so Add's exempt/not-subject separation check is
            // satisfied for manual entries; the rate still comes from the captured VAT rate.
            Add(key, hash, m.SupplierName, m.SupplierRfc, conv.Value, cvat, null, m.VatRate, m.BaseField is 49 or 50 ? "Exento" : m.BaseField is 52 or 53 ? "No objeto" : m.BaseField == 51 ? "Tasa" : "Tasa",
                m.ThirdParty, m.Operation, m.ForeignTaxId, m.SupplierName, m.Country, m.ForeignJurisdiction, m.BaseField, m.VatUse, m.CreditVat, m.FiscalEffectsConfirmed.Value, included, issues);
        }

        var output = new List<DiotRecord>();
        // All contributions sharing type, operation and normalized identity are merged into one
        // output line.
        foreach (var g in included.GroupBy(c => RecordKey(c.ThirdParty, c.Operation, c.Rfc, c.ForeignId, c.Country)))
        {
            var first = g.First();
            // Mixed fiscal-effects choices make the whole group unreportable; none of its
            // contributions produce a record.
            if (g.Select(c => c.FiscalEffects).Distinct().Count() > 1) { issues.Add(new DiotIssue(g.Key, $"{first.Supplier}: decisión de efectos fiscales incompatible dentro del mismo tercero/operación.")); continue; }
            // Boxes are summed across contributions, so negative credit-note amounts offset
            // invoice amounts in the same box.
            var totals = g.SelectMany(c => c.Amounts).GroupBy(v => v.Key).ToDictionary(x => x.Key, x => x.Sum(v => v.Value));
            // Sorting by source key and by box, with invariant-culture numbers, keeps the
            // fingerprint stable regardless of input order or locale.
            var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", g.OrderBy(c => c.SourceKey).Select(c => c.SourceKey + ":" + c.SourceHash + ":" + string.Join(",", c.Amounts.OrderBy(x => x.Key).Select(x => x.Key + "=" + x.Value.ToString(CultureInfo.InvariantCulture))))))));
            output.Add(new DiotRecord(g.Key, first.Supplier, first.ThirdParty, first.Operation, first.Rfc, first.ForeignId, first.ForeignName, first.Country, first.Jurisdiction, first.FiscalEffects, totals, fingerprint, g.Select(c => c.SourceKey).ToArray()));
        }
        // Runs after all contributions exist because the 10 % check needs the full set of
        // global-supplier entries.
        CheckGlobal(period, sources, included, issues);
        foreach (var record in output) issues.AddRange(DiotTxt.ValidateRecord(record, period));
        // An empty dossier with no manual entries is reported rather than treated as a valid zero
        // return.
        if (included.Count == 0 && sources.Count == 0 && period.ManualOperations.Count == 0)
            issues.Add(new DiotIssue("FUENTES", "Sin operaciones conocidas; confirmar cobertura. Un expediente vacío no acredita cero operaciones."));
        return new DiotProjection(dossier.Profile, sources, included, output, issues);
    }

    private static void Add(string key, string hash, string supplier, string rfc, decimal basis, decimal? vat, decimal? retained, decimal? rate, string factor,
        string third, string operation, string foreignId, string foreignName, string country, string jurisdiction, int baseField, string use, decimal? credit, bool effects,
        List<DiotContribution> output, List<DiotIssue> issues)
    {
        string? blocked = null;
        // Checks run in order and only the first failure is reported; the RFC pattern is applied
        // to the raw value, so lowercase letters fail.
        if (!Operations.TryGetValue(third, out var ops) || !ops.Contains(operation)) blocked = "tipo de tercero y operación incompatibles o sin clasificar";
        else if (third == "04" && !Regex.IsMatch(rfc, "^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$")) blocked = "RFC nacional ausente o con formato inválido";
        else if (third == "05" && (foreignId.Length is < 1 or > 40 || foreignName.Length is < 1 or > 300 || !Countries.Contains(country) || (country == "ZZZ" && jurisdiction.Length is < 1 or > 300) || (country != "ZZZ" && jurisdiction.Length > 0))) blocked = "identidad, país o jurisdicción del proveedor extranjero pendientes/incompatibles";
        else if (baseField is not (8 or 9 or 10 or 11 or 12 or 13 or 14 or 15 or 16 or 49 or 50 or 51 or 52 or 53)) blocked = "casilla de base DIOT sin clasificar";
        else if (basis < 0 || (vat is < 0) || (retained is < 0)) blocked = "importe negativo: devolución/nota requiere conciliación específica";
        else if ((baseField is 8 or 10) && rate != 0.08m) blocked = "región fronteriza requiere tasa 8 % documentada";
        else if ((baseField is 12 or 14 or 16) && rate != 0.16m) blocked = "casilla 16 % incompatible con tasa del documento";
        else if (baseField == 51 && rate != 0m) blocked = "casilla tasa 0 % incompatible con XML";
        else if ((baseField is 49 or 50) && factor != "Exento" || (baseField is 52 or 53) && factor != "No objeto") blocked = "exento y no objeto deben permanecer separados";
        else if (third == "04" && baseField is 14 or 16 || third == "05" && operation == "07" && baseField is 8 or 10 or 12) blocked = "importación requiere clasificar base aduanal o importación de servicios/intangibles, no factura doméstica";
        // A blocked contribution adds nothing; amounts are only built after every classification
        // rule passes.
        if (blocked is not null) { issues.Add(new DiotIssue(key, $"{supplier}: {blocked}.")); return; }
        // The base always lands in the chosen box itself, e.g. box 12 receives the base amount.
        var amounts = new Dictionary<int, decimal> { [baseField] = basis };
        if (baseField is 8 or 10 or 12 or 14 or 16)
        {
            if (vat is null) { issues.Add(new DiotIssue(key, $"{supplier}: IVA pagado documentado/desglosado pendiente.")); return; }
            // Each VAT-bearing box maps to a pair of slots: 8→18/28, 10→20/32, 12→22/36, 14→24/40,
            // 16→26/44.
            int import = baseField == 8 ? 18 : baseField == 10 ? 20 : baseField == 12 ? 22 : baseField == 14 ? 24 : 26, def = baseField == 8 ? 28 : baseField == 10 ? 32 : baseField == 12 ? 36 : baseField == 14 ? 40 : 44;
            // Proportional use splits VAT, e.g. box 12 with VAT 160 and credit 100 sets box 23 to
            // 100 and box 36 to 60; Exclusivo puts all 160 in box 22.
            if (use == "Exclusivo") amounts[import] = vat.Value;
            else if (use == "Proporcional") { if (credit is null || credit < 0 || credit > vat) { issues.Add(new DiotIssue(key, $"{supplier}: IVA proporcional acreditable requiere importe revisado entre cero e IVA pagado.")); return; } amounts[import + 1] = credit.Value; amounts[def] = vat.Value - credit.Value; }
            else if (use is "Sin requisitos" or "Exento" or "No objeto") amounts[def + (use == "Sin requisitos" ? 1 : use == "Exento" ? 2 : 3)] = vat.Value;
            else { issues.Add(new DiotIssue(key, $"{supplier}: destino/acreditamiento del IVA pendiente; pagar no acredita automáticamente.")); return; }
        }
        // Withheld VAT is recorded only when positive; zero or null adds no box 48 entry.
        if (retained is > 0) amounts[48] = retained.Value;
        // Type "15" replaces the supplier RFC with a fixed value, and foreign identity fields are
        // kept only for type "05", so grouping ignores them otherwise.
        output.Add(new DiotContribution(key, hash, supplier, third, operation, third == "15" ? "XAXX010101000" : rfc, third == "05" ? foreignId : "", third == "05" ? foreignName : "", third == "05" ? country : "", third == "05" ? jurisdiction : "", effects, amounts, "Pagado/revisado; no acredita vigencia SAT."));
    }

    /// <summary>
    /// Mirrors Add for credit notes, but only for VAT-bearing boxes and with VAT amounts negated so
    /// they reduce the matching invoice totals.
    /// </summary>
    private static void AddCredit(DiotSource row, DiotDecision d, List<DiotContribution> output, List<DiotIssue> issues)
    {
        // The "is not >= 0" patterns also reject null base or VAT, which makes the later
        // null-forgiving reads hold.
        if (!Operations.TryGetValue(d.ThirdParty, out var ops) || !ops.Contains(d.Operation) || d.BaseField is not (8 or 10 or 12 or 14 or 16) ||
            (d.BaseField is 8 or 10 && row.Rate != 0.08m) || (d.BaseField is 12 or 14 or 16 && row.Rate != 0.16m) || row.BaseMxn is not >= 0 || row.VatMxn is not >= 0)
        { issues.Add(new DiotIssue(row.Key, row.SupplierName + ": nota de crédito con operación, tasa o devolución incompatible; revisar.")); return; }
        if (d.VatUse is not ("Exclusivo" or "Proporcional" or "Sin requisitos" or "Exento" or "No objeto")) { issues.Add(new DiotIssue(row.Key, row.SupplierName + ": destino del IVA de la nota pendiente.")); return; }
        var import = d.BaseField == 8 ? 18 : d.BaseField == 10 ? 20 : d.BaseField == 12 ? 22 : d.BaseField == 14 ? 24 : 26;
        var def = d.BaseField == 8 ? 28 : d.BaseField == 10 ? 32 : d.BaseField == 12 ? 36 : d.BaseField == 14 ? 40 : 44;
        // The note's base goes to the box after the chosen one as a positive value, e.g. a box 12
        // note writes its base into box 13.
        var amounts = new Dictionary<int, decimal> { [d.BaseField + 1] = row.BaseMxn!.Value };
        // Proportional notes need a reviewed credit between zero and the note VAT, e.g. VAT 160
        // and credit 100 give box 23 = -100 and box 36 = -60.
        if (d.VatUse == "Proporcional") { if (d.CreditVat is null || d.CreditVat < 0 || d.CreditVat > row.VatMxn) { issues.Add(new DiotIssue(row.Key, row.SupplierName + ": IVA proporcional de nota requiere importe revisado.")); return; } amounts[import + 1] = -d.CreditVat.Value; amounts[def] = -(row.VatMxn!.Value - d.CreditVat.Value); }
        else if (d.VatUse == "Exclusivo") amounts[import] = -row.VatMxn!.Value;
        else amounts[def + (d.VatUse == "Sin requisitos" ? 1 : d.VatUse == "Exento" ? 2 : 3)] = -row.VatMxn!.Value;
        output.Add(new DiotContribution(row.Key, row.SourceHash, row.SupplierName, d.ThirdParty, d.Operation, d.ThirdParty == "15" ? "XAXX010101000" : row.SupplierRfc, d.ThirdParty == "05" ? d.ForeignTaxId : "", d.ThirdParty == "05" ? d.ForeignName : "", d.ThirdParty == "05" ? d.Country : "", d.ThirdParty == "05" ? d.ForeignJurisdiction : "", d.FiscalEffectsConfirmed!.Value, amounts, "Nota relacionada; devolución/bonificación revisada."));
    }

    /// <summary>
    /// Applies the global-supplier limits to included type "15" contributions, from both XML rows
    /// and manual entries.
    /// </summary>
    private static void CheckGlobal(DiotPeriodCapture period, IReadOnlyList<DiotSource> sources, IReadOnlyList<DiotContribution> included, List<DiotIssue> issues)
    {
        var active = included.Where(c => c.ThirdParty == "15").Select(c => c.SourceKey).ToHashSet();
        // Nothing is checked, including the monthly total, when no type "15" contribution was
        // included.
        if (active.Count == 0) return;
        var global = new List<(string Key, string SupplierKey, decimal PaidMx)>();
        foreach (var s in sources.Where(s => active.Contains(s.Key)))
        {
            // The lookup cannot miss because only rows that had a decision could reach the
            // included list.
            var decision = period.Decisions[s.Key];
            if (decision.GlobalSupplierKey.Trim().Length == 0 || decision.GlobalPaidGrossMxn is not > 0 || !decision.GlobalReceiptReviewed || !decision.GlobalFuelExclusionReviewed || !decision.GlobalBenefitExclusionReviewed)
            { issues.Add(new DiotIssue(s.Key, s.SupplierName + ": proveedor global exige proveedor original, pago bruto real, comprobante válido y revisión de exclusiones combustible/beneficios.")); continue; }
            global.Add((s.Key, decision.GlobalSupplierKey.Trim().ToUpperInvariant(), decision.GlobalPaidGrossMxn.Value));
        }
        foreach (var m in period.ManualOperations.Where(m => active.Contains("MANUAL:" + m.Id.ToString("N"))))
        {
            if (m.GlobalSupplierKey.Trim().Length == 0 || m.GlobalPaidGrossMxn is not > 0 || !m.GlobalReceiptReviewed || !m.GlobalFuelExclusionReviewed || !m.GlobalBenefitExclusionReviewed)
            { issues.Add(new DiotIssue("MANUAL:" + m.Id.ToString("N"), m.SupplierName + ": control de proveedor global incompleto.")); continue; }
            global.Add(("MANUAL:" + m.Id.ToString("N"), m.GlobalSupplierKey.Trim().ToUpperInvariant(), m.GlobalPaidGrossMxn.Value));
        }
        // Supplier keys are trimmed and upper-cased before grouping, so spacing or case
        // differences still share the 50,000 MXN monthly limit; the issue is keyed to the group's
        // first entry.
        foreach (var group in global.GroupBy(x => x.SupplierKey))
            if (group.Sum(x => x.PaidMx) > 50_000m) issues.Add(new DiotIssue(group.First().Key, "Proveedor global " + group.Key + ": pagos del mes exceden 50,000 MXN."));
        // The 10 % test needs a reviewed total and a reference; e.g. a total of 400,000 allows up
        // to 40,000 in global-supplier payments.
        if (period.TotalPaymentsMxnReviewed is not > 0 || period.TotalPaymentsReference.Trim().Length == 0) issues.Add(new DiotIssue("GLOBAL", "Proveedor global: falta total de pagos efectivos del mes y fuente de conciliación para comprobar el 10 %."));
        else if (global.Sum(x => x.PaidMx) > period.TotalPaymentsMxnReviewed.Value * 0.10m) issues.Add(new DiotIssue("GLOBAL", "Proveedor global: pagos incluidos exceden 10 % del total de pagos efectivos del mes."));
        // Entries that failed their controls were skipped above, so a count mismatch signals that
        // the totals checked are incomplete.
        if (global.Count != active.Count) issues.Add(new DiotIssue("GLOBAL", "Proveedor global: faltan controles en una o más partidas incluidas."));
    }
    /// <summary>
    /// Removes all whitespace and upper-cases, e.g. " ab c " becomes "ABC", so manual duplicates
    /// are caught despite spacing or case.
    /// </summary>
    internal static string Norm(string text) => new(text.Trim().ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray());
}
