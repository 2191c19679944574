using System;
using System.Collections.Generic;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Container for a preliminary declaration result. Nullable amounts let an uncomputed value stay
/// distinct from a computed zero.
/// </summary>
public sealed record PreResult(
    decimal? Utilidad, decimal? PtuAplicada, decimal? BaseIsr, decimal? IsrAcumulado,
    decimal? IsrPm, decimal? Iva, decimal? SaldoFavorIva,
    decimal? IsrSalarios, decimal? IsrAsimilados,
    decimal? IvaRetProveedores, decimal? Total, string Estado)
{
    /// <summary>
    /// Lists default to an empty array, never null, so consumers can enumerate them without a null
    /// check; an init that sets null replaces that default.
    /// </summary>
    public IReadOnlyList<string> PendientesIsr { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> PendientesIva { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Errors are kept apart from pending items per tax, so the report can tell a failed
    /// calculation from missing input.
    /// </summary>
    public IReadOnlyList<string> ErroresIsr { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ErroresIva { get; init; } = Array.Empty<string>();

    /// <summary>Avisos singulares (coeficientes atipicos) que no bloquean el calculo.</summary>
    public IReadOnlyList<string> AvisosCoeficiente { get; init; } = Array.Empty<string>();

    /// <summary>Marca por motor (para el aviso de PTU en el informe PDF). No afectan el calculo.</summary>
    public bool RevisionIsrPendiente { get; init; }
    /// <summary>
    /// Like RevisionIsrPendiente, these flags only drive the report notice and do not change any
    /// amount.
    /// </summary>
    public bool RevisionIvaPendiente { get; init; }
    public bool RevisionNominaPendiente { get; init; }
    /// <summary>
    /// Counts of blocking items per engine; nothing in this record ties them to the lengths of the
    /// pending or error lists.
    /// </summary>
    public int BloqueosIsr { get; init; }
    public int BloqueosIva { get; init; }
    public int BloqueosNomina { get; init; }
    /// <summary>(IVA trasladado + IVA retenido) - IVA acreditable del folder. Pista a reconciliar (SAT PreDeclaración).</summary>
    public decimal? DiferenciaIvaDocumental { get; init; }

    /// <summary>True cuando IsrPm es una ESTIMACION del ISR (ex-libro-diario TXT),
    /// no un calculo aritmetico con XML. El informe lo marca; igual suma al total.</summary>
    public bool IsrEsEstimacionXml { get; init; }
    /// <summary>XML (libro diario Contalink) | Fallback (ex-libro-diario externo) | Manual | Desactivado.</summary>
    public string ModoIsr { get; init; } = "Manual";
    /// <summary>Supuestos marcados en la estimacion (se concatenan al supuesto base).</summary>
    public string SupuestosIsr { get; init; } = "";
    /// <summary>Cobertura mes a mes del rango revisado (Pre601IncomeMonth).</summary>
    public IReadOnlyList<Pre601IncomeMonth> CoberturaIngresos { get; init; } = Array.Empty<Pre601IncomeMonth>();
    /// <summary>True cuando SaldoFavorIva/Iva es una ESTIMACION del IVA
    /// (ex-libro-diario XML), no un calculo aritmetico con XML. El informe lo marca.</summary>
    public bool IvaEsEstimacionXml { get; init; }
    /// <summary>XML (pago neto, libro diario Contalink) | Fallback (ex-libro-diario externo) | Manual | Desactivado.</summary>
    public string ModoIva { get; init; } = "Manual";
}
