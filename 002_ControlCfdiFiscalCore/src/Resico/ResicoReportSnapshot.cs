/*
 * Immutable record capturing a generated report's identifying fields, period, timestamp, state and
 * tables.
 */
namespace ControlCfdiFiscal.Core.Resico;

public sealed record ResicoReportSnapshot(
	string Rfc,
	string Company,
	string Period,
	string ModuleLabel,
	string Rules,
	DateTimeOffset GeneratedUtc,
	string State,
	IReadOnlyList<Pm601ReportTable> Tables);
