/*
 * Immutable records that carry report options and one month's data, inputs and result.
 */
namespace ControlCfdiFiscal.Core;

/// <summary>
/// Both inclusion flags default to false when the caller omits them.
/// </summary>
public sealed record Fiscal601ReportOptions(bool IncludeSupplierVat = false, bool IncludeAssimilated = false);
public sealed record Fiscal601Month(int Month, Precarga601Data Data, Precarga601Inputs Inputs, PreResult Result, bool HasDocumentaryData);
