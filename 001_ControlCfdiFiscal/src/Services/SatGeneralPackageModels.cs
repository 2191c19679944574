/*
 * Two immutable records hold local SAT download state: one entry per package, with its criteria
 * hash, direction, content, package id, state and optional archive path, and a cycle that groups
 * entries with an optional failure text. Both override ToString, so their text form hides
 * identifiers and paths.
 */
using System.Collections.Generic;

namespace ControlCfdiFiscal.Services;
internal sealed record GeneralSatPackageProgress(string CriteriaHash, ControlCfdiFiscal.Core.SatDownloadDirection Direction, ControlCfdiFiscal.Core.SatDownloadContent Content, string PackageId, GeneralSatPackageState State, string? ArchivePath = null)
{
	public string CriteriaHash { get; init; } = CriteriaHash;
	public ControlCfdiFiscal.Core.SatDownloadDirection Direction { get; init; } = Direction;
	public ControlCfdiFiscal.Core.SatDownloadContent Content { get; init; } = Content;
	public string PackageId { get; init; } = PackageId;
	public GeneralSatPackageState State { get; init; } = State;
	/// <summary>
	/// Null unless supplied; init-only, so callers set it through a with-expression copy.
	/// </summary>
	public string? ArchivePath { get; init; } = ArchivePath;

	// El estado interno puede contener identificadores o rutas que no deben
	// aparecer en registros.
	public override string ToString() => "Estado local de paquete (identificadores y rutas omitidos)";
}
internal sealed record GeneralSatPackageCycle(IReadOnlyList<GeneralSatPackageProgress> Progress, string? FailureBeforeSend)
{
	public IReadOnlyList<GeneralSatPackageProgress> Progress { get; init; } = Progress;
	public string? FailureBeforeSend { get; init; } = FailureBeforeSend;

	// No exponer listas de CriteriaHash ni PackageId.
	public override string ToString() => "Ciclo de paquetes SAT (identificadores omitidos)";
}
