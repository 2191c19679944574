using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using ControlCfdiFiscal.Core;
namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// Every field but Status is nullable, so a payroll line can be held even when its UUID, worker or
/// amounts are absent; null amounts stay distinct from zero.
/// </summary>
public sealed record PreloadPayroll(string? Uuid, string? Worker, string? Name, string? Number, DateTime? Date, string? Regime, string? Group, decimal? Taxed, decimal? Exempt, decimal? Isr, decimal? DeductibleTaxed, decimal? DeductibleExempt, string Status);
/// <summary>
/// Unlike PreloadPayroll, Uuid is non-nullable here, so every issue names a receipt; Blocking marks
/// which issues are flagged as blocking.
/// </summary>
public sealed record PreloadIssue(string Uuid, string Concept, string Period, string Detail, bool Blocking = false);

/// <summary>
/// Clave de enlace (CURP + no.trabajador + UUID) de la nómina de una captura para cruzarla
/// contra un CFDI de nómina del certificado y absorberla en la caché.
/// </summary>
public sealed record PreloadPayrollIdentity(string? Uuid, string? Worker, string? Curp);

/// <summary>
/// Cobertura real de un periodo de nómina para distinguir el estado "sin nómina" vigilado de
/// "al corriente": lo registrado en la captura (<see cref="IncomeEvents"/>/<see cref="Income"/>),
/// las nóminas del certificado que lo cubren (<see cref="Uuids"/>) y el derivado <see cref="State"/>.
/// </summary>
public sealed record PreloadCoverage(string Period, int IncomeEvents, decimal? Income, string Uuids, string State);
