/*
 * Declares result enumerations for license checks, trial checks and paid-mode clock checks, plus
 * the features an entitlement can cover.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ControlCfdiFiscal.Core.Licensing;

public enum LicenseResult { Valid, Invalid, WrongComputer, NotStarted, Expired, ClockRollback, LocalClockStateInvalid }
public enum TrialResult { Allowed, Expired, ClockRollback, TaxpayerLimitReached }
public enum PaidClockResult { Allowed, ClockRollback }
public enum EntitlementFeature { StartTaxpayerWork, DownloadXml, ExportExcel, GeneratePdf, PrintReport, OpenExistingOutput }
