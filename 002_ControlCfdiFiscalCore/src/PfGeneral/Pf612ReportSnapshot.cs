/*
 * Immutable report snapshot: identifying text fields, generation time, state and its tables.
 */
using System;
using System.Collections.Generic;

namespace ControlCfdiFiscal.Core.PfGeneral;

/// <summary>
/// Record equality compares Tables by list reference, not by element contents.
/// </summary>
public sealed record Pf612ReportSnapshot(
  string Rfc,
  string Company,
  string Period,
  string ModuleLabel,
  string Rules,
  DateTimeOffset GeneratedUtc,
  string State,
  IReadOnlyList<Pm601ReportTable> Tables);
