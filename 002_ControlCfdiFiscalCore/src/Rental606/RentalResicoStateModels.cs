/*
 * Mutable state containers for a rental session: the session adds deduction lots, per-period
 * income, string revision entries and a JSON snapshot string on top of its preparation base type,
 * all initialised empty so callers can append without null checks.
 */
using System.Collections.Generic;

namespace ControlCfdiFiscal.Core.Rental606;
public sealed class Rental606Session:Rental606Preparation{
 public List<Rental606DeductionLot> DeductionLots{get;set;}=new();public List<Rental606MonthlyIncome> MonthlyEligibility{get;set;}=new();public Dictionary<string,string> RevisionEntries{get;set;}=new();public string HistoricalSnapshotJson{get;set;}="";
}
/// <summary>
/// Nullable amounts and the nullable Reviewed flag let an untouched value stay distinct from an
/// explicit zero or false.
/// </summary>
public sealed class Rental606DeductionLot{public string Key{get;set;}="";public string PropertyKey{get;set;}="";public string SourceUuid{get;set;}="";public string SourcePeriod{get;set;}="";public string AppliedPeriod{get;set;}="";public string Category{get;set;}="";public decimal? ValidAmount{get;set;}public decimal? PreviouslyClaimed{get;set;}public decimal? ApplyNow{get;set;}public string Evidence{get;set;}="";public bool? Reviewed{get;set;}}
/// <summary>
/// Keeps the value read from XML next to a manual value for the same period; unlike lots, Reviewed
/// here defaults to false.
/// </summary>
public sealed class Rental606MonthlyIncome{public string Period{get;set;}="";public decimal? XmlValue{get;set;}public decimal? ManualValue{get;set;}public string Evidence{get;set;}="";public bool Reviewed{get;set;}}
