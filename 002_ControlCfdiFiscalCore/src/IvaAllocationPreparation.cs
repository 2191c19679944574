/*
 * Builds and checks a reviewable draft that splits the VAT (IVA) of one REP payment row among
 * invoice concepts. Prepare finds a pending IVA proposal, rebuilds the invoice and REP tax
 * snapshots, and keeps the single matching REP block. It then pairs each concept VAT transfer with
 * each REP "DR" transfer at the same rate, and each pair becomes a candidate keyed by a SHA-256
 * digest. Preview calls Prepare again and compares the digests of the fresh context and the
 * caller's context, so any change in the evidence rejects the draft. Preview then checks the
 * user's lines against the candidates and against the declared amounts.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Core;

/// <summary>Prepara un borrador revisable para asignar IVA a un renglón del REP.</summary>
public static class IvaAllocationPreparation
{
    public const string Version = "IVA_ALLOC_PREP_1";
    public const int MaxLines = 500;
    private const decimal MaxAmount = 999999999999999999m;

    public static IvaAllocationContext Prepare(Dossier dossier, Guid proposalId)
    {
        // SingleOrDefault throws if two views carry the same proposal id, so duplicates fail the
        // same way as a missing proposal.
        FiscalProposalView view = FiscalProposalLedger.Views(dossier).SingleOrDefault(x => x.Proposal.Id == proposalId)
            ?? throw new ArgumentException("Propuesta no localizada.");
        if (view.State != FiscalProposalState.PendienteDeRevisionFiscal
            || view.Proposal.Treatment is not (ProposedFiscalTreatment.IvaTrasladado or ProposedFiscalTreatment.IvaAcreditable))
            throw new ArgumentException("Selecciona una propuesta IVA pendiente y con evidencia sin cambios. ISR y no inclusión no se asignan aquí.");
        FiscalProposal proposal = view.Proposal;
        DocumentaryCashFlowItem row = proposal.Source;
        if (row.Currency is not ("MXN" or "USD" or "EUR")) throw new ArgumentException("Moneda fuera del alcance.");
        DocumentaryTaxSnapshot invoice = DocumentaryTaxBreakdown.Build(dossier, row.InvoiceUuid),
            rep = DocumentaryTaxBreakdown.Build(dossier, row.RepUuid);
        // Both snapshots must also carry no Excluido review and no finding that blocks review, or
        // no candidates are built.
        if (invoice.Type != "I" || rep.Type != "P" || invoice.Review == ReviewState.Excluido || rep.Review == ReviewState.Excluido
            || invoice.Findings.Any(x => x.BlocksReview) || rep.Findings.Any(x => x.BlocksReview))
            throw new ArgumentException("La factura o REP tiene una exclusión o incidencia bloqueante.");
        // A block matches on a case-insensitive invoice UUID, payment number and installment.
        // Exactly one must match, and its OriginSha256 must equal the invoice XML hash, which ties
        // the REP to this exact invoice file.
        DocumentaryBreakdownBlock[] origin = rep.Blocks.Where(x => x.InvoiceUuid is not null && Same(x.InvoiceUuid, row.InvoiceUuid) && x.PaymentNumber == row.PaymentNumber && x.Installment == row.Installment).ToArray();
        if (origin.Length != 1 || origin[0].Currency != row.Currency || origin[0].OriginSha256 != invoice.XmlSha256)
            throw new ArgumentException("Documento REP ausente, ambiguo, moneda distinta u origen no comprobable.");
        List<IvaAllocationCandidate> candidates = [];
        // Sólo se emparejan traslados de IVA con la misma tasa; no se
        // agrupan conceptos ni se infieren faltantes en ninguna dirección.
        foreach (DocumentaryBreakdownBlock concept in invoice.Blocks.Where(x => x.ConceptNumber.HasValue && x.Currency == row.Currency))
            foreach (ObservedTaxDetail src in concept.Taxes)
            {
                // With an empty suffix the concept's field names are read as written. The "DR"
                // suffix reads the REP names, for example BaseDR, so the same parser serves both
                // sides.
                if (!TryTax(src, "", out decimal cb, out decimal ca, out decimal cr)) continue;
                foreach (ObservedTaxDetail dr in origin[0].Taxes)
                    if (TryTax(dr, "DR", out decimal rb, out decimal ra, out decimal rr) && cr == rr)
                    {
                        // The key includes both XML hashes and both tax paths, so any edit to
                        // either document changes every key and orphans old drafts.
                        candidates.Add(new(CandidateKey(proposal.Id, invoice.Uuid, invoice.XmlSha256, rep.Uuid, rep.XmlSha256, src.Path, dr.Path),
                            concept.ConceptNumber!.Value, src.Path, dr.Path, cr, cb, ca, rb, ra));
                        // The check runs after each add, so the 501st pairing throws instead of
                        // truncating the list.
                        if (candidates.Count > MaxLines) throw new ArgumentException("Demasiados candidatos para este preparador; no se devuelve una lista parcial.");
                    }
            }
        // The context hash covers the whole proposal and both snapshots plus the version labels,
        // so evidence that changes without changing any candidate still alters it.
        string hash = Digest(new { Version, SchemaVersion = "PF_GENERAL_2026_REVISION_20260922_1", proposal, invoice, rep });
        return new(proposal.Id, row.DecisionId, invoice.Uuid, rep.Uuid, invoice.XmlSha256, rep.XmlSha256,
            row.PaymentNumber, row.Installment, row.Currency, proposal.Treatment, hash, candidates.AsReadOnly());
    }

    public static IvaAllocationPreview Preview(Dossier dossier, IvaAllocationContext expected, IEnumerable<IvaAllocationLine> lines)
    {
        ArgumentNullException.ThrowIfNull(expected); ArgumentNullException.ThrowIfNull(lines);
        // Rerunning Prepare repeats every state, currency and origin check against the dossier as
        // it is now.
        IvaAllocationContext current = Prepare(dossier, expected.ProposalId);
        // The digest covers the whole context, candidates included, so a reordered or changed
        // candidate list also counts as a change.
        if (!Same(Digest(current), Digest(expected))) throw new ArgumentException("Cambió la evidencia o selección. Actualiza candidatos y prepara de nuevo.");
        // Take reads at most 501 items, so a huge or endless sequence is rejected without being
        // enumerated fully.
        IvaAllocationLine[] rows = lines.Take(MaxLines + 1).ToArray();
        if (rows.Length == 0 || rows.Length > MaxLines) throw new ArgumentException("El borrador requiere de 1 a 500 renglones.");
        List<(IvaAllocationCandidate Candidate, IvaAllocationLine Line)> checked_ = [];
        HashSet<string> used = new(StringComparer.Ordinal);
        foreach (IvaAllocationLine line in rows)
        {
            // A null line or key is rejected before the lookup. Ordinal, case-sensitive
            // deduplication means each candidate appears at most once.
            if (line is null || line.CandidateKey is null || !used.Add(line.CandidateKey)) throw new ArgumentException("Renglón vacío o candidato duplicado; combina o elimina la propuesta repetida.");
            IvaAllocationCandidate candidate = current.Candidates.SingleOrDefault(x => x.Key == line.CandidateKey) ?? throw new ArgumentException("Candidato ajeno al contexto actual.");
            // Money refuses more than six decimals, so 10.1234567 is rejected rather than rounded.
            // Tax may be zero, but the base must be above zero.
            if (!Money(line.ProposedBase) || line.ProposedBase <= 0 || !Money(line.ProposedTax)) throw new ArgumentException("Base positiva e impuesto no negativo, hasta seis decimales y dentro del límite local; no se redondean automáticamente.");
            Text(line.Criterion); Text(line.DeclaredBasis);
            // Text has already rejected null and blank values, so trimming here cannot fail. The
            // with expression keeps the other fields unchanged.
            checked_.Add((candidate, line with { Criterion = line.Criterion.Trim(), DeclaredBasis = line.DeclaredBasis.Trim() }));
        }
        // Lines that share a REP DR tax path are summed together. For example, bases of 60 and 50
        // against a RepBase of 100 give 110, which is rejected.
        foreach (var group in checked_.GroupBy(x => x.Candidate.RepTaxPath))
        { var c = group.First().Candidate; if (group.Sum(x => x.Line.ProposedBase) > c.RepBase || group.Sum(x => x.Line.ProposedTax) > c.RepTax) throw new ArgumentException("La suma propuesta excede la base o impuesto declarados del renglón DR."); }
        // One concept tax can pair with several DR taxes, so its total across those lines is
        // capped separately.
        foreach (var group in checked_.GroupBy(x => x.Candidate.ConceptTaxPath))
        { var c = group.First().Candidate; if (group.Sum(x => x.Line.ProposedBase) > c.ConceptBase || group.Sum(x => x.Line.ProposedTax) > c.ConceptTax) throw new ArgumentException("La suma propuesta excede la base o impuesto declarados del renglón de concepto."); }
        // The preview carries the freshly prepared context, not the caller's copy.
        return new(current, checked_.Select(x => x.Line).ToArray().AsReadOnly());
    }

    internal static string CandidateKey(Guid id, string invoiceUuid, string invoiceHash, string repUuid, string repHash, string concept, string rep)
        => Digest(new { Version, id, invoiceUuid, invoiceHash, repUuid, repHash, concept, rep });

    /// <summary>
    /// Only a decimal point is allowed, so "-1", "1,000" and text with spaces all fail to parse.
    /// </summary>
    public static bool TryAmount(string? text, out decimal amount)
        => decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) && Money(amount);

    private static bool Money(decimal value)
        => value >= 0 && value <= MaxAmount && decimal.Round(value, 6) == value;

    private static bool TryTax(ObservedTaxDetail tax, string suffix, out decimal basis, out decimal amount, out decimal rate)
    {
        basis = amount = rate = 0;
        // SingleOrDefault throws when a field name repeats. A missing field yields null, which
        // makes the TryParse below fail.
        string? Field(string name) => tax.Fields.SingleOrDefault(x => x.Name == name + suffix)?.Literal;
        // The chain returns false at the first failing condition. The rate must lie between 0 and
        // 1 and the base must be above zero.
        return tax.Kind == "Traslado" && Field("Impuesto") == "002" && Field("TipoFactor") == "Tasa"
            && decimal.TryParse(Field("Base"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out basis) && basis > 0 && basis <= MaxAmount
            && decimal.TryParse(Field("Importe"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount) && amount >= 0 && amount <= MaxAmount
            && decimal.TryParse(Field("TasaOCuota"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out rate) && rate >= 0 && rate <= 1;
    }

    private static void Text(string? value)
    {
        // char.IsControl also catches line breaks and tabs, which keeps each text on one line.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1000 || value.Any(char.IsControl))
            throw new ArgumentException("Criterio y soporte/fundamento son obligatorios, en una línea y hasta 1000 caracteres; sin secretos.");
    }
    /// <summary>
    /// Case-insensitive comparison lets UUIDs and hex hashes match whatever their letter case.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    private static string Digest(object value)
    {
        // Keys and hashes depend on the JSON shape, so renaming or adding a property changes every
        // digest.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        try { return Convert.ToHexString(SHA256.HashData(bytes)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
