/*
 * Declares five state-tax enumerations: kind, filing frequency, timing moment, treatment and rule
 * status, defaulting to Isn, Monthly, Paid, Pending and PendingVerification.
 */
using System.Text.Json;

namespace ControlCfdiFiscal.Core.StateTaxes;

public enum StateTaxKind { Isn, Ish }

public enum StateTaxFrequency { Monthly, Bimonthly, Quarterly, Variable }
public enum StateTaxMoment { Paid, Exigible, EarliestOfPaidExigibleIssued, Service }
public enum StateTaxTreatment { Pending, Include, Exclude }
public enum StateTaxRuleStatus { PendingVerification, Verified }
