/*
 * Declares three rental enumerations for period mode, property use and deduction option; Unknown
 * is each one's default.
 */
using System.Text.Json;

namespace ControlCfdiFiscal.Core.Rental606;

public enum Rental606PeriodMode { Unknown, Monthly, Quarterly }
public enum Rental606PropertyUse { Unknown, Residential, Commercial, Mixed, FurnishedResidential, LodgingOrSpecial }
public enum Rental606DeductionOption { Unknown, ActualReviewed, Optional35PlusPredial }
