/*
 * Declares immutable records for DIOT data: per-source contributions, keyed records that list
 * their source keys, and issues. A projection bundles all of these with the taxpayer profile.
 */
namespace ControlCfdiFiscal.Core.Diot;

public sealed record DiotIssue(string Key, string Message);

public sealed record DiotContribution(string SourceKey, string SourceHash, string Supplier, string ThirdParty,
    string Operation, string Rfc, string ForeignId, string ForeignName, string Country, string Jurisdiction,
    bool FiscalEffects, IReadOnlyDictionary<int, decimal> Amounts, string Note);

public sealed record DiotRecord(string Key, string Supplier, string ThirdParty, string Operation, string Rfc,
    string ForeignId, string ForeignName, string Country, string Jurisdiction, bool FiscalEffects,
    IReadOnlyDictionary<int, decimal> Amounts, string Fingerprint, IReadOnlyList<string> SourceKeys);

public sealed record DiotProjection(TaxpayerProfile Profile, IReadOnlyList<DiotSource> Sources,
    IReadOnlyList<DiotContribution> Contributions, IReadOnlyList<DiotRecord> Records,
    IReadOnlyList<DiotIssue> Issues)
{
    /// <summary>
    /// TXT export is allowed only when at least one record exists and the issue list is empty. A
    /// projection with zero records and zero issues still returns false.
    /// </summary>
    public bool CanExportTxt => Records.Count > 0 && Issues.Count == 0;
}
