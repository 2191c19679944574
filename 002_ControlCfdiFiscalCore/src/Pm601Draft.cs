/*
 * Mutable capture models for a Pm601 draft: a field row that derives its considered amount from
 * preloaded, captured and adjustment values, and a per-document decision row whose nullable flags
 * allow answers to remain unset.
 */
namespace ControlCfdiFiscal.Core;

/// <summary>Celda capturada o referenciada desde un documento importado.</summary>
public sealed class Pm601Field
{
    public string Codigo { get; set; } = "";
    public string Concepto { get; set; } = "";
    public string Obligacion { get; set; } = "";
    public decimal? Precargado { get; set; }
    public decimal? Captura { get; set; }
    public decimal? Ajuste { get; set; }
    public bool Confirmado { get; set; }
    public string Motivo { get; set; } = "";
    public string Fuente { get; set; } = "";
    public string[] Uuids { get; set; } = [];

    /// <summary>
    /// A captured value takes precedence over the preloaded one, and a null adjustment counts as 0.
    /// For example, with Precargado 100 and Ajuste -10, a null Captura gives 90 and a Captura of 50
    /// gives 40. When both Captura and Precargado are null the result is null, even if Ajuste is
    /// set.
    /// </summary>
    public decimal? Considerado
    {
        get
        {
            if (Captura is not null) return Captura + (Ajuste ?? 0);
            return Precargado is null ? null : Precargado + (Ajuste ?? 0);
        }
    }
}

/// <summary>Decisión visible por documento.</summary>
public sealed class Pm601DocumentDecision
{
    public string Uuid { get; set; } = "";
    public string Archivo { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Vigencia { get; set; } = "Desconocida";
    public bool? Incluir { get; set; }
    public bool Revisado { get; set; }
    public string NominaCategoria { get; set; } = "";
    public DateTime? FechaCobroPagoPue { get; set; }
    public bool? PagoPueCompleto { get; set; }
    public decimal? TipoCambioPagoPue { get; set; }
    public string PeriodoCobroPagoPue { get; set; } = "";
    public string MotivoSoporte { get; set; } = "";
}
