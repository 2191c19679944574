/*
 * Mutable obligation row; a nullable Aplica allows leaving applicability unset.
 */
namespace ControlCfdiFiscal.Core;

public sealed class Pm601Obligation
{
    public string Codigo { get; set; } = "";
    public string Obligacion { get; set; } = "";
    public bool? Aplica { get; set; }
    public string Motivo { get; set; } = "";
}
