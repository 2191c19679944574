namespace ControlCfdiFiscal.Core;

/// <summary>Provee valores de FiscalYearTables.</summary>
public static class FiscalYearTables
{
	/// <summary>Define propiedad LoadedYears.</summary>
	public static readonly IReadOnlyList<int> LoadedYears = [2025, 2026];

	/// <summary>Representa LatestYear value.</summary>
	public static int LatestYear => LoadedYears[^1];

	/// <summary>Devuelve IsLoaded.</summary>
	/// <param name="year">Valor año.</param>
	public static bool IsLoaded(int year) => LoadedYears.Contains(year);

	/// <summary>Representa LoadedText value.</summary>
	public static string LoadedText => string.Join(" y ", LoadedYears);

	/// <summary>Devuelve PendingMessage.</summary>
	/// <param name="year">Valor año.</param>
	public static string PendingMessage(int year) =>
		$"Tablas {year} pendientes: esta versión trae cifras oficiales de {LoadedText}. " +
		$"No se calculó para no usar cifras de otro año. Instala la actualización " +
		$"cuando se publiquen las de {year}.";

		/// <summary>Devuelve StartupNotice.</summary>
		/// <param name="today">Valor today.</param>
	public static string? StartupNotice(DateTime today) => today.Year <= LatestYear ? null :
		$"Tablas {today.Year} pendientes. Esta versión calcula periodos de {LoadedText}. " +
		$"Para periodos de {today.Year} instala la actualización del programa cuando se " +
		$"publiquen las cifras oficiales (ISR, UMA, salario mínimo y subsidio).";
}
