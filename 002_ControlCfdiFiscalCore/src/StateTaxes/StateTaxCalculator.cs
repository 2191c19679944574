/*
 * Turns a year capture, one month and a list of source documents into result lines for two state
 * tax kinds, Isn first and Ish second, each only when the period selects it. For Ish, a captured
 * manual final amount or the sum of explicit local tax on matching emitted MXN documents replaces
 * the per-site work with one period line. Otherwise included allocations are grouped by state and
 * site, checked against rules from StateTaxRules, summed into bases and taxed. Every unresolved
 * issue is kept as a pending message. A site with any pending message gets no tax, and its balance
 * is withheld while payment, platform or frequency data is unresolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControlCfdiFiscal.Core.StateTaxes;

public static class StateTaxCalculator
{
    /// <summary>
    /// Ordinal, exact-spelling set of states where an amount withheld by a platform marked
    /// Plataforma as responsible is subtracted from the balance; withholding in any other state
    /// flags the site for reconciliation instead.
    /// </summary>
    private static readonly HashSet<string> PlatformReliefStates = new(StringComparer.Ordinal)
    {
        "Estado de México","Baja California","Nuevo León","Chiapas","Sinaloa","Chihuahua"
    };

    /// <summary>
    /// Throws for a month outside 1 to 12. Lines come out by kind, then by state in sorted order,
    /// then by site name, because the sites are sorted once and grouping keeps that order.
    /// </summary>
    public static IReadOnlyList<StateTaxLineResult> Calculate(StateTaxYearCapture year, int month,
        IReadOnlyList<StateTaxSource> sources)
    {
        if (month < 1 || month > 12) throw new ArgumentOutOfRangeException(nameof(month));
        var period = year.Period(month);
        // Sites in states not accepted by StateTaxStates are dropped without a message and get no
        // line.
        var sites = year.Sites.Where(s => StateTaxStates.Contains(s.State)).OrderBy(s => s.State)
            .ThenBy(s => s.Name, StringComparer.Ordinal).ToArray();
        // Keys are matched case-insensitively and the first source in input order wins, so a later
        // source with the same key is ignored wherever the catalog is used.
        var catalog = sources.GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
            .ToDictionary(s => s.Key, s => s, StringComparer.OrdinalIgnoreCase);
        var result = new List<StateTaxLineResult>();
        foreach (var kind in new[] { StateTaxKind.Isn, StateTaxKind.Ish })
        {
            if (kind == StateTaxKind.Isn && !period.IsnSelected) continue;
            if (kind == StateTaxKind.Ish && !period.IshSelected) continue;
            decimal? finalImported = null;
            if (kind == StateTaxKind.Ish)
            {
                var finals = sources.Where(s => s.Kind == StateTaxKind.Ish && s.Direction == "Emitido" &&
                    s.Concept == "Ingreso emitido" && s.Currency == "MXN" && s.LocalTax is not null &&
                    s.Date?.Year == year.Year && s.Date?.Month == month)
                    .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First());
                // A document drops out only when its allocations contain an Exclude and no
                // Include; a document with no allocations at all still counts.
                var effective = finals.Where(s => period.Allocations.Where(a => a.SourceKey.Equals(s.Key, StringComparison.OrdinalIgnoreCase)).ToArray()
                    is var a ? !(a.Any(x => x.Treatment == StateTaxTreatment.Exclude) && !a.Any(x => x.Treatment == StateTaxTreatment.Include)) : true).ToArray();
                // Null rather than zero when no document qualifies, so the period line below
                // appears only with real data or a manual amount.
                finalImported = effective.Length is 0 ? null : Money(effective.Sum(s => s.LocalTax!.Value));
                // A manual final amount takes precedence over the imported sum, and either one
                // skips the per-site Ish calculation entirely through continue.
                if (period.IshFinalManual is not null || finalImported is not null)
                {
                    result.Add(new StateTaxLineResult(
                        Guid.Empty,"Periodo","Total del periodo",kind,month, finalImported,null,null,null,period.IshFinalManual ?? finalImported,null,null,
                        period.IshFinalManual ?? finalImported,null,StateTaxRuleStatus.Verified,
                        period.IshFinalManual is not null ? "Importe final capturado manualmente; XML solo informativo." :
                            "Suma de ISH explícito en XML emitidos del periodo; sin aplicar otra tasa.",
                        StateTaxFrequency.Monthly,[],effective.Select(s => s.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                        new Dictionary<string,decimal>()){Origin = period.IshFinalManual is null ? "XML explícito" : "Manual final"});
                    continue;
                }
                // Reached only with neither amount; with no sites there is nothing to compute, so
                // a single pending period line is emitted instead.
                if (sites.Length is 0)
                {
                    result.Add(new StateTaxLineResult(
                        Guid.Empty,"Periodo","Total del periodo",kind,month,null,null,null,null,null,null,null,null,null,
                        StateTaxRuleStatus.PendingVerification,"Sin ISH explícito utilizable en XML emitidos del periodo.",
                        StateTaxFrequency.Monthly,["Captura el impuesto a pagar manual o importa XML emitidos con ISH explícito."],[],
                        new Dictionary<string,decimal>()){Origin="Pendiente"});
                    continue;
                }
            }
            // For Ish only emitted documents count here; received Ish documents can still reach
            // rows through the catalog and are rejected per allocation below.
            var relevant = sources.Where(s => s.Kind == kind && (kind == StateTaxKind.Isn || s.Direction == "Emitido"))
                .GroupBy(s => s.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray();
            // Included allocations whose key is in the catalog must match this kind; keys missing
            // from the catalog are kept only when they carry this kind's manual prefix.
            var rows = period.Allocations.Where(a => a.Treatment == StateTaxTreatment.Include && (catalog.TryGetValue(a.SourceKey, out var s) ? s.Kind == kind : ManualKey(a.SourceKey, kind)))
                .ToArray();
            var countedDocumentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var grouped in sites.GroupBy(s => s.State, StringComparer.Ordinal))
            {
                var state = grouped.Key;
                var stateSites = grouped.ToArray();
                // Per-site accumulators for this state, all keyed by site Id; a duplicate Id
                // within the state would make ToDictionary throw.
                var pending = stateSites.ToDictionary(s => s.Id, _ => new List<string>());
                var basesBySite = stateSites.ToDictionary(s => s.Id, _ => 0m);
                var documentBasesBySite = stateSites.ToDictionary(s => s.Id, _ => (decimal?)null);
                var platformBySite = stateSites.ToDictionary(s => s.Id, _ => 0m);
                var unidentifiedPlatformBySite = stateSites.ToDictionary(s => s.Id, _ => false);
                var usedDocumentsBySite = stateSites.ToDictionary(s => s.Id, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                var rulesBySite = stateSites.ToDictionary(s => s.Id, _ => new List<StateTaxRule>());
                // When any Isn manual base is allocated to a site in this state, the document
                // classification checks below are skipped for the whole state.
                var manualBaseInState = kind == StateTaxKind.Isn && rows.Any(a => ManualKey(a.SourceKey, kind) && stateSites.Any(s => s.Id == a.SiteId));
                // These checks only add messages for Isn; for Ish the loop has no effect. An
                // unclassified or Pending document marks every site of the state, and so does an
                // Include total above the document amount by more than one cent, e.g. 100.02
                // allocated against 100.00.
                foreach (var source in relevant)
                {
                    if (manualBaseInState) continue;
                    var selected = period.Allocations.Where(a => a.SourceKey.Equals(source.Key, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (selected.Length is 0 || selected.Any(a => a.Treatment == StateTaxTreatment.Pending))
                    {
                        if (kind == StateTaxKind.Isn) foreach (var s in stateSites) pending[s.Id].Add("Clasificar fuente " + source.Uuid + " y asignar establecimiento o excluirla.");
                    }
                    else if (kind == StateTaxKind.Isn && source.Amount is decimal total && selected.Where(a => a.Treatment == StateTaxTreatment.Include).Sum(a => a.Amount ?? 0m) > total + .01m)
                        foreach (var s in stateSites) pending[s.Id].Add("Asignaciones superiores al documento " + source.Uuid + ".");
                }
                // Each included allocation either adds its amount to the site base or leaves a
                // pending message and is skipped with continue.
                foreach (var allocation in rows.Where(a => stateSites.Any(s => s.Id == a.SiteId)))
                {
                    // The filter above guarantees at least one site matches the allocation's site
                    // Id.
                    var site = stateSites.Single(s => s.Id == allocation.SiteId);
                    var ishResolvedBase = kind == StateTaxKind.Ish && ManualKey(allocation.SourceKey, kind);
                    var bucket = pending[site.Id];
                    var doc = catalog.GetValueOrDefault(allocation.SourceKey);
                    if (doc is not null)
                    {
                        if (doc.Direction == "Recibido" && kind == StateTaxKind.Ish) { bucket.Add("ISH recibido no es deuda propia."); continue; }
                        usedDocumentsBySite[site.Id].Add(doc.Uuid);
                        // countedDocumentKeys lives across all states of this kind, so a document split
                        // among several sites or states adds its amount to the document base only
                        // once, on the first site reached.
                        if (countedDocumentKeys.Add(doc.Key)) documentBasesBySite[site.Id] = (documentBasesBySite[site.Id] ?? 0) + (doc.Amount ?? 0);
                        if (kind == StateTaxKind.Isn && doc.Currency != "MXN") bucket.Add("Conciliar moneda y tipo de cambio de " + doc.Uuid + ".");
                        if (kind == StateTaxKind.Isn && doc.Concept == "Nota de crédito emitida")
                            bucket.Add("Revisar nota mediante ajuste con periodo, evento y restitución.");
                    }
                    // A missing allocation amount is treated as unknown, not as zero, and blocks
                    // the site.
                    if (allocation.Amount is not decimal amount) { bucket.Add("Captura base local para " + allocation.SourceKey + "; vacío no es cero."); continue; }
                    // Isn picks the mode per site, defaulting to General; Ish picks it per
                    // allocation from the lodging type.
                    var mode = kind == StateTaxKind.Isn ? period.IsnModes.GetValueOrDefault(site.Id, "General") : allocation.LodgingType;
                    if (state == "Baja California" && mode == "Intermediación digital" && allocation.Channel != "Plataforma")
                    { bucket.Add("Elige el canal de intermediación digital de Baja California."); continue; }
                    var rule = StateTaxRules.Get(state, kind, year.Year, month, mode);
                    // The rule is recorded before its status is checked, so the first recorded
                    // rule drives the status, source and frequency of the site line even when it
                    // is unverified.
                    rulesBySite[site.Id].Add(rule);
                    if (rule.Status != StateTaxRuleStatus.Verified) { bucket.Add("Regla pendiente de verificación: " + state + ", " + mode + "."); continue; }
                    var moment = MomentDate(kind, rule, allocation, doc);
                    // Manual Ish bases skip the date check; document-based ones need a moment date
                    // inside the requested year and month.
                    if (kind == StateTaxKind.Ish && !ishResolvedBase && (moment is null || moment.Value.Year != year.Year || moment.Value.Month != month))
                    { bucket.Add("No hay fecha XML suficiente para asignar esta base al periodo; captura el impuesto a pagar manual."); continue; }
                    // Veracruz also requires both paid and exigible dates in the same calendar
                    // month.
                    if (state == "Veracruz" && kind == StateTaxKind.Ish && !ishResolvedBase && (allocation.PaidDate is null || allocation.ExigibleDate is null || allocation.PaidDate.Value.Year != allocation.ExigibleDate.Value.Year || allocation.PaidDate.Value.Month != allocation.ExigibleDate.Value.Month))
                    { bucket.Add("Veracruz: la fecha XML no resuelve el periodo; captura el impuesto a pagar manual."); continue; }
                    // All withheld amounts are added to the site total; only a positive one
                    // triggers the responsibility check.
                    if (kind == StateTaxKind.Ish && allocation.PlatformWithheld is decimal platformWithheld)
                    {
                        platformBySite[site.Id] += platformWithheld;
                        if (platformWithheld > 0)
                        {
                            if (allocation.Responsible != "Plataforma" || !PlatformReliefStates.Contains(state)) unidentifiedPlatformBySite[site.Id] = true;
                        }
                    }
                    // A positive withholding through the platform channel with a blank or Por
                    // revisar responsible is flagged as well.
                    if (kind == StateTaxKind.Ish && allocation.Channel == "Plataforma" && allocation.PlatformWithheld is > 0 &&
                        allocation.Responsible is "" or "Por revisar")
                        unidentifiedPlatformBySite[site.Id] = true;
                    basesBySite[site.Id] = basesBySite[site.Id] + amount;
                }
                foreach (var site in stateSites)
                {
                    // A site confirmed as having no operations but holding a positive included
                    // amount is contradictory; a site with no included rows must be confirmed as
                    // having none.
                    if ((kind == StateTaxKind.Isn ? period.NoPayrollConfirmed : period.NoLodgingConfirmed).Contains(site.Id) && rows.Any(a => a.SiteId == site.Id && a.Amount > 0))
                        pending[site.Id].Add("Sin operaciones no puede combinarse con una base incluida; elige una opción.");
                    if (!rows.Any(a => a.SiteId == site.Id) && !(kind == StateTaxKind.Isn ? period.NoPayrollConfirmed : period.NoLodgingConfirmed).Contains(site.Id))
                        pending[site.Id].Add(kind == StateTaxKind.Ish ? "Capturar base local de hospedaje para este periodo o marcar sin hospedaje propio." : "Captura base local o marca Sin nómina en este establecimiento.");
                }
                var stateBase = basesBySite.Values.Sum();
                // The deduction applies only to Querétaro Isn in 2026 once confirmed;
                // PeriodDeduction may be null, which the later ?? treats as zero.
                var altDeduction = kind == StateTaxKind.Isn && state == "Querétaro" && year.Year == 2026 && period.DeductionsConfirmed.Contains(state)
                    ? StateTaxRules.Get(state, kind, year.Year, month, "General").PeriodDeduction : 0m;
                // The deduction never drives the taxable base below zero.
                var deductibleBase = Math.Max(0, stateBase - (altDeduction ?? 0));
                var sinaloaCalculatedTax = kind == StateTaxKind.Isn && state == "Sinaloa" && year.Year == 2026 ? SinaloaIsn(deductibleBase) : (decimal?)null;
                // State-level Isn tax is the Sinaloa bracket result when present, otherwise the
                // general rate times the deductible base, or null when that rule has no rate. Ish
                // always gets null here.
                var altSingleTax = kind is not StateTaxKind.Isn ? null : sinaloaCalculatedTax ?? (StateTaxRules.Get(state, kind, year.Year, month, "General").Rate is decimal r ? Money(deductibleBase * r) : (decimal?)null);
                // The state-level tax is split across sites only when no site in the state has a
                // pending message at this point.
                var singleApplies = stateSites.All(s=>pending[s.Id].Count is 0);
                var singleSiteId = singleApplies ? stateSites.LastOrDefault()?.Id : null;
                var singleRemainder = 0m;
                foreach (var site in stateSites)
                {
                    var rules = rulesBySite[site.Id];
                    var rule = rules.FirstOrDefault() ?? StateTaxRules.Get(state, kind, year.Year, month, kind == StateTaxKind.Isn ? period.IsnModes.GetValueOrDefault(site.Id, "General") : "");
                    // A site confirmed without lodging and with no recorded rule takes the first
                    // verified rule for state, kind and year, so it is not flagged as unverified.
                    if (rules.Count is 0 && kind == StateTaxKind.Ish && period.NoLodgingConfirmed.Contains(site.Id))
                        rule = StateTaxRules.VerifiedRules.FirstOrDefault(r => r.State == state && r.Kind == kind && r.Year == year.Year) ?? rule;
                    // This message is added before the tax block, so no tax is computed for a site
                    // with an unverified rule.
                    if (rule.Status != StateTaxRuleStatus.Verified) pending[site.Id].Add("Regla pendiente de verificación para entidad y modalidad.");
                    decimal? tax = null, additional = null, officialAmount = null, balance = null;
                    var components = new Dictionary<string,decimal>(StringComparer.Ordinal);
                    decimal? paid = null;
                    var reliefWithheld = 0m;
                    if (pending[site.Id].Count is 0)
                    {
                        if (kind == StateTaxKind.Isn)
                        {
                            // Three ways to get Isn tax: split the state-level amount, split the
                            // Sinaloa amount proportionally without the remainder step, or apply
                            // the site's own rule rate.
                            if (singleApplies && altSingleTax.HasValue)
                            {
                                var stateTax = altSingleTax!.Value;
                                // Sites before the last take a rounded proportional share and the
                                // last takes what remains, so the shares add up exactly. Example:
                                // tax 10.00 over bases 100, 100 and 100 gives 3.33, 3.33 and 3.34.
                                tax = stateBase == 0 ? 0 : singleSiteId == site.Id ? stateTax - singleRemainder : Money(stateTax * basesBySite[site.Id]/stateBase);
                                singleRemainder += tax!.Value;
                            }
                            else if (sinaloaCalculatedTax is not null)
                                tax = stateBase == 0 ? 0 : Money(sinaloaCalculatedTax!.Value * basesBySite[site.Id]/stateBase);
                            else
                            {
                                // Each site's base less its proportional share of the deduction,
                                // times its rule rate. Example: bases 600 and 400 with a deduction
                                // of 100 leave the first site 600 - 60 = 540.
                                var own = Math.Max(0m, basesBySite[site.Id] - (stateBase == 0 ? 0 : (altDeduction ?? 0) * basesBySite[site.Id]/stateBase));
                                tax = Money(own * rule.Rate!.Value);
                            }
                        }
                        else
                        {
                            // Ish tax is summed over included allocations, each rounded separately
                            // at the rate of its own lodging type.
                            tax = 0m;
                            foreach (var added in rows.Where(a => a.SiteId == site.Id))
                            {
                                var addedRule = StateTaxRules.Get(state, kind, year.Year, month, added.LodgingType);
                                tax = tax + Money(added.Amount!.Value * addedRule.Rate!.Value);
                            }
                        }
                        // Components with the same name across rules count once, using the first.
                        // Each is a rate on the tax, or on the site base times a theoretical rate
                        // when one is set; e.g. tax 1000.00 with RateOnTax 0.10 gives 100.00.
                        foreach (var component in rules.SelectMany(r => r.AdditionalComponents).GroupBy(c => c.Name, StringComparer.Ordinal))
                        {
                            var first = component.First();
                            components[first.Name] = Money((first.TheoreticalBaseRate is {} b ? basesBySite[site.Id] * b : tax!.Value) * first.RateOnTax);
                        }
                        additional = components.Values.Sum();
                        officialAmount = tax + additional;
                        // These messages come after the amount is computed, so the amount is still
                        // reported, but the balance check below excludes it.
                        if (state=="Chihuahua" && kind==StateTaxKind.Isn)
                        {
                            if(site.Municipality.Length==0) pending[site.Id].Add("Elige municipio; Expo Chihuahua y Paso del Norte pueden corresponder.");
                            else if(site.Municipality.Equals("Chihuahua",StringComparison.OrdinalIgnoreCase)||site.Municipality.Equals("Juárez",StringComparison.OrdinalIgnoreCase)||site.Municipality.Equals("Juarez",StringComparison.OrdinalIgnoreCase))
                                pending[site.Id].Add("Cuota municipal semestral y calendario pendientes; importe mostrado es sólo subtotal ordinario.");
                        }
                        paid = (kind==StateTaxKind.Isn?period.IsnPayments:period.IshPayments).GetValueOrDefault(site.Id);
                        reliefWithheld = kind==StateTaxKind.Ish?rows.Where(a=>a.SiteId==site.Id && a.Responsible=="Plataforma" && PlatformReliefStates.Contains(state)).Sum(a=>a.PlatformWithheld ?? 0):0;
                        // Balance example: official 1000.00, paid 600.00 and platform relief
                        // 100.00 give 300.00. It stays null when payment is not captured, the
                        // municipal question is open, platform withholding is unreconciled or
                        // relief exceeds the official amount.
                        if (paid is not null && !pending[site.Id].Any(x=>x.Contains("Cuota municipal")||x.Contains("Elige municipio")) && !unidentifiedPlatformBySite[site.Id] && reliefWithheld<=officialAmount)
                        {
                            balance = officialAmount-paid.Value-reliefWithheld;
                        }
                    }
                    // Payment is read again outside the pending block so it is reported, and
                    // required, even for sites whose tax could not be computed.
                    paid = (kind == StateTaxKind.Isn ? period.IsnPayments : period.IshPayments).GetValueOrDefault(site.Id);
                    if (paid is null) pending[site.Id].Add("Captura pago estatal realizado; escribe 0 si no hubo pago.");
                    if (unidentifiedPlatformBySite[site.Id]) pending[site.Id].Add("Conciliar retención/entero de plataforma y responsabilidad legal; no se descuenta del saldo.");
                    // This check and the next can clear a balance already computed above.
                    if (officialAmount is not null && platformBySite[site.Id] > officialAmount.Value) { balance = null; pending[site.Id].Add("Retención de plataforma mayor que impuesto del periodo; conciliar excedente."); }
                    if (rule.Frequency is not StateTaxFrequency.Monthly) { balance = null; pending[site.Id].Add("Cifra mensual auxiliar; conciliar periodicidad estatal antes de declarar."); }
                    // The deduction column is the site's proportional share when positive and the
                    // state base is nonzero, otherwise the raw value, which may be zero or null.
                    // Pending messages are de-duplicated and used document ids sorted.
                    result.Add(new StateTaxLineResult(site.Id,state,site.Name,kind,month,documentBasesBySite[site.Id],basesBySite[site.Id],tax,additional,officialAmount,kind == StateTaxKind.Ish ? platformBySite[site.Id] : null,paid,balance,altDeduction is > 0 && stateBase>0?Money(altDeduction.Value*basesBySite[site.Id]/stateBase):altDeduction,
                        rule.Status,rule.Source,rule.Frequency,pending[site.Id].Distinct(StringComparer.Ordinal).ToArray(),usedDocumentsBySite[site.Id].OrderBy(v=>v).ToArray(),components));
                }
            }
        }
        return result;
    }

    /// <summary>
    /// True when the key starts with the manual prefix for the given kind, ignoring case.
    /// </summary>
    private static bool ManualKey(string key, StateTaxKind kind) => key.StartsWith(kind == StateTaxKind.Isn ? "manual:isn:" : "manual:ish:", StringComparison.OrdinalIgnoreCase);
    private static DateTime? MomentDate(StateTaxKind kind, StateTaxRule rule, StateTaxAllocation a, StateTaxSource? source)
    {
        // Isn prefers the paid date, then the captured moment, then the document date.
        if (kind == StateTaxKind.Isn) return a.PaidDate ?? a.TaxMomentDate ?? source?.Date;
        // Ish follows the rule's moment; Exigible and Paid fall back to the captured moment, and
        // Service uses only the captured moment.
        if (rule.Moment == StateTaxMoment.Exigible) return a.ExigibleDate ?? a.TaxMomentDate;
        if (rule.Moment == StateTaxMoment.Paid) return a.PaidDate ?? a.TaxMomentDate;
        if (rule.Moment == StateTaxMoment.Service) return a.TaxMomentDate;
        // For EarliestOfPaidExigibleIssued, the earliest known date among paid, exigible,
        // document and captured moment is used; default stands for no date at all, which makes the
        // method return null.
        var minimum = new DateTime?[]{a.PaidDate,a.ExigibleDate,source?.Date,a.TaxMomentDate}.Where(d=>d.HasValue).Select(d=>d!.Value).DefaultIfEmpty(default).Min();
        return minimum == default ? null : minimum;
    }

    public static decimal SinaloaIsn(decimal baseAmount)
    {
        // Progressive brackets whose fixed amounts match the previous bracket's result at its top,
        // e.g. 500000.00 gives 12000.00. Example: 600000.00 gives 12000 + 99999.99 × 0.026 =
        // 14599.99974, rounded to 14600.00. Negative bases throw.
        if (baseAmount<0) throw new ArgumentOutOfRangeException(nameof(baseAmount));
        if (baseAmount<=500000m) return Money(baseAmount*.024m);
        if (baseAmount<=700000m) return Money(12000m+(baseAmount-500000.01m)*.026m);
        if (baseAmount<=900000m) return Money(17200m+(baseAmount-700000.01m)*.028m);
        return Money(22800m+(baseAmount-900000.01m)*.030m);
    }

    /// <summary>
    /// Rounds to cents with halves away from zero, e.g. 2.345 to 2.35 and -2.345 to -2.35.
    /// </summary>
    private static decimal Money(decimal value) => decimal.Round(value,2,MidpointRounding.AwayFromZero);
}
