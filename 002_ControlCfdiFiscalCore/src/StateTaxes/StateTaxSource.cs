/*
 * Immutable record carrying one tax source's identifiers, dates, direction, currency, amounts,
 * local tax fields, evidence and candidate flag.
 */
namespace ControlCfdiFiscal.Core.StateTaxes;
public sealed record StateTaxSource(string Key,string Uuid,StateTaxKind Kind,string Concept,string Description,DateTime? Date,string Direction,string Currency,decimal? Amount,decimal? Taxed,decimal? Exempt,decimal? LocalTax,decimal? LocalRate,string LocalName,string Evidence,bool CandidateOnly);
