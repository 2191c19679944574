/*
 * Gives each income source, either manual PUE evidence or an REP decision, one canonical identity
 * built only through two factory methods. The private constructor validates and normalizes the
 * invoice UUID, so StableKey and record equality give one form per source.
 */
namespace ControlCfdiFiscal.Core;

/// <summary>Identidad canónica de una cobertura.</summary>
public sealed record RentalIncomeSourceIdentity
{
    private RentalIncomeSourceIdentity(RentalIncomeSourceKind kind, string invoiceUuid, Guid recordId)
    {
        // The length of 36 and the D format require a hyphenated UUID without braces. The empty
        // GUID is rejected, and a lowercase spelling is stored uppercase.
        if (invoiceUuid is null || invoiceUuid.Length != 36 || !Guid.TryParseExact(invoiceUuid, "D", out var parsed) || parsed == Guid.Empty || recordId == Guid.Empty)
            throw new ArgumentException("La referencia de fuente requiere UUID de factura e identificador de registro no vacíos.");
        Kind = kind; InvoiceUuid = parsed.ToString("D").ToUpperInvariant(); RecordId = recordId;
    }

    public RentalIncomeSourceKind Kind { get; }
    public string InvoiceUuid { get; }
    public Guid RecordId { get; }
    /// <summary>Clave estable persistible; no debe interpretarse como URI ni ruta.</summary>
    public string StableKey => $"{(Kind == RentalIncomeSourceKind.ManualPueEvidence ? "PUE" : "REP")}|{InvoiceUuid}|{RecordId:D}";

    public static RentalIncomeSourceIdentity ForManualPueEvidence(string invoiceUuid, Guid evidenceId) =>
        new(RentalIncomeSourceKind.ManualPueEvidence, invoiceUuid, evidenceId);
    public static RentalIncomeSourceIdentity ForRepDecision(string invoiceUuid, Guid decisionId) =>
        new(RentalIncomeSourceKind.RepDecision, invoiceUuid, decisionId);
}
