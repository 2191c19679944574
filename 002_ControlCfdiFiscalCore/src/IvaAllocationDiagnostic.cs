/*
 * Records IVA arithmetic checks and review signals, and renders them with an allocation id,
 * snapshot hash, state and currency as a Spanish plain-text report. Describe writes a fixed header
 * and method note. It adds a historical-snapshot warning unless the state is
 * RegistradaSinAprobacionFiscal, then one line per check and one per signal in list order, then a
 * closing disclaimer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// ExactProduct and Difference arrive as preformatted strings, and MatchesExactly comes from the
/// caller; nothing here recomputes or compares them.
/// </summary>
public sealed record IvaArithmeticCheck(
    string Level,
    string Path,
    decimal Base,
    decimal Rate,
    decimal DeclaredTax,
    string ExactProduct,
    string Difference,
    bool MatchesExactly);

public sealed record IvaReviewSignal(string Code, string Detail);

/// <summary>
/// Lectura diagnóstica de IVA; no corrige importes ni alimenta la calculadora.
/// </summary>
public sealed record IvaAllocationDiagnostic(
    Guid AllocationId,
    string SnapshotSha256,
    IvaAllocationState State,
    string Currency,
    IReadOnlyList<IvaArithmeticCheck> Arithmetic,
    IReadOnlyList<IvaReviewSignal> Signals)
{
    public string Version => "IVA_DIAGNOSTIC_1";

    /// <summary>
    /// Constant false, whatever the checks or signals contain.
    /// </summary>
    public bool ReadyForTaxCalculation => false;

    public string Describe()
    {
        var sb = new StringBuilder(
            "DIAGNÓSTICO DE ASIGNACIÓN IVA · NO ES VALIDACIÓN SAT NI APROBACIÓN FISCAL\n");
        sb.AppendLine($"Contrato {Version} · asignación {AllocationId} · huella {SnapshotSha256} · estado {State} · moneda {Currency}.");
        sb.AppendLine("Producto base×tasa exacto, sin redondeo ni tolerancia; diferencia = impuesto declarado/propuesto menos producto. Una diferencia NO declara inválido el XML: requiere revisar precisión, redondeo y asignación. No aplica fórmulas de límites SAT.");

        // Any state other than RegistradaSinAprobacionFiscal, including states added later to the
        // enum, gets the historical-snapshot warning.
        if (State != IvaAllocationState.RegistradaSinAprobacionFiscal)
            sb.AppendLine("Sólo instantánea HISTÓRICA: no acredita que estas cifras correspondan a fuentes actuales.");

        foreach (var check in Arithmetic)
        {
            // Formatting with the invariant culture keeps decimals like 0.16 with a period instead
            // of a locale comma such as "0,16".
            sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                $"{check.Level} · {check.Path} · base {check.Base} × tasa {check.Rate} = {check.ExactProduct}; importe {check.DeclaredTax}; diferencia {check.Difference}; {(check.MatchesExactly ? "coincidencia exacta (no aprobación)" : "diferencia por revisar")}."));
        }

        // Signals print after every check; empty lists simply add no lines.
        foreach (var signal in Signals)
            sb.AppendLine($"[{signal.Code}] {signal.Detail}");

        sb.AppendLine("Sin corrección de importes, neteo, conversión, reserva adicional ni escritura. Ausencia de alertas específicas no demuestra integridad ni procedencia. No alimenta la calculadora.");
        return sb.ToString();
    }
}
