/*
 * Immutable data records with no logic of their own: a report snapshot holding its tables, and a
 * comparison that pairs summary rows with detail rows. Equality compares values field by field,
 * but lists are compared by reference.
 */
using System.Runtime.CompilerServices;

namespace ControlCfdiFiscal.Core;

public sealed record Pm601ReportSnapshot(
    string Rfc,
    string Company,
    string Period,
    string Rules,
    DateTimeOffset GeneratedUtc,
    string State,
    IReadOnlyList<Pm601ReportTable> Tables);

public sealed record Pm601VatPreloadRow(
    string Concepto,
    decimal? Importe,
    string Estado,
    string Criterio,
    string Version,
    string Fuente,
    string Uuids);

public sealed record Pm601VatPreloadDetail(
    string FuenteXml,
    string Uuid,
    string IdDocumento,
    DateTime? Fecha,
    string Periodo,
    string FormaPago,
    string UsoCfdi,
    decimal? Tasa,
    string Factor,
    decimal? BaseMxn,
    decimal? IvaMxn,
    bool? ElegiblePrecarga,
    string Motivo);

/// <summary>
/// Summary and Details are separate lists, so nothing here links a summary row to its detail rows.
/// </summary>
public sealed record Pm601VatPreloadComparison(
    IReadOnlyList<Pm601VatPreloadRow> Summary,
    IReadOnlyList<Pm601VatPreloadDetail> Details);
