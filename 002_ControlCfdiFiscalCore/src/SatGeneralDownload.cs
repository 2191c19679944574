/*
 * Holds results of a general download as plain records: coverage rows, each spanning From to
 * Through, grouped with metadata observations under one Rfc, plus the counts a conversion run
 * reports.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Core;

internal sealed record GeneralDownloadCoverageRow(
	string Query,
	string Direction,
	string Content,
	DateTime From,
	DateTime Through,
	string Package,
	string State,
	string Detail);

internal sealed record GeneralDownloadCoverage(
	string Rfc,
	IReadOnlyList<GeneralDownloadCoverageRow> Rows,
	IReadOnlyList<SatMetadataObservation> Metadata);

/// <summary>Contiene resultados de GeneralConversionResult.</summary>
public sealed record GeneralConversionResult(
	int SourceFiles,
	int EntriesReviewed,
	int UniqueDocuments,
	int RejectedEntries,
	bool WasCancelled);
