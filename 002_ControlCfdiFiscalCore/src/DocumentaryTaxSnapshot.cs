/*
 * Renders a breakdown snapshot as plain text. The output starts with a fixed header of limits,
 * then lists each block with its fields and tax rows, adding warnings for missing tax rows and
 * unusual currencies, and ends with the findings. The two readiness flags are constant false, so
 * no caller can treat a snapshot as ready for calculation or allocation.
 */
namespace ControlCfdiFiscal.Core;

using System.Linq;
using System.Text;

public sealed record DocumentaryTaxSnapshot(string Uuid,string XmlSha256,string Type,string Period,string Direction,ReviewState Review,
    IReadOnlyList<DocumentaryBreakdownBlock> Blocks,IReadOnlyList<Finding> Findings)
{public bool ReadyForTaxCalculation=>false;public bool AllocatedToConcepts=>false;
 public string Describe(){var b=new StringBuilder("DESGLOSE DOCUMENTAL · IMPORTES DECLARADOS, NO BASES FISCALES APROBADAS\n");
 b.AppendLine($"UUID {Uuid} · SHA-256 {XmlSha256} · tipo {Type} · {Direction} · revisión local {Review} · expediente {Period}.");
 b.AppendLine("Instantánea del XML seleccionado. No consulta SAT, no valida sellos, catálogos ni deducibilidad y no modifica el expediente.");
 b.AppendLine("Concepto, comprobante, complemento local, documento REP (DR), pago REP (P) y Totales son niveles distintos: NO sumarlos entre sí. No se calculan totales, conversiones ni bases por división del bruto.");
 b.AppendLine("Los importes conservan el literal del XML. «No declarado» NO significa cero. Descuento declarado no se reparte ni se transforma en base gravable.");
 b.AppendLine("La parcialidad del REP identifica el documento relacionado; aquí NO se asigna su pago o impuesto a conceptos de la factura. Faltan reglas y evidencia revisadas para esa asignación.");
 if(Type=="E")b.AppendLine("NOTA DE CRÉDITO: importes positivos del XML, sin restarlos de ingresos/IVA ni aplicar relaciones automáticamente.");
 foreach(var block in Blocks){b.AppendLine();b.AppendLine($"{block.Kind} · {block.Path} · moneda {Safe(block.Currency)}");
  // The related-invoice line appears only for blocks with an invoice UUID, and a missing origin
  // hash is shown as not available.
  if(block.InvoiceUuid is not null)b.AppendLine($"Factura relacionada {Safe(block.InvoiceUuid)} · parcialidad {Safe(block.Installment??"")} · {block.OriginState} · huella origen {block.OriginSha256??"no disponible"}.");
  foreach(var f in block.Fields)b.AppendLine($"  {f.Name}: {Value(f.Literal)}");
  foreach(var tax in block.Taxes){b.AppendLine($"  {tax.Kind} · {tax.Path}");foreach(var f in tax.Fields)b.AppendLine($"    {f.Name}: {Value(f.Literal)}");}
  // Totals and relation blocks carry no tax rows by construction, so only the other kinds get the
  // warning that an empty tax list does not mean zero tax.
  if(block.Taxes.Count==0 && block.Kind is not ("Totales REP declarados" or "Totales federales declarados" or "Relación CFDI"))b.AppendLine("  Sin renglones de impuestos leídos en este nivel; NO acredita impuesto cero.");
  // For a payment document, a block in XXX gets the payment-currency note instead of the
  // out-of-scope currency note.
  if(Type=="P" && block.Currency=="XXX")b.AppendLine("  Cabecera/concepto del REP en XXX: no es la moneda del pago; ver MonedaP y MonedaDR.");
  else if(block.Currency is not ("MXN" or "USD" or "EUR"))b.AppendLine("  Moneda fuera del alcance monetario MXN/USD/EUR; sólo se muestra el literal, sin cálculo.");
 }
 b.AppendLine();
 foreach(var f in Findings)b.AppendLine($"{(f.BlocksReview?"BLOQUEO":"AVISO")} [{Safe(f.Code)}] {Safe(f.Message)}");
 b.AppendLine("Lectura no equivale a aprobación. PUE, Vigente, coincidencia aritmética o revisión local no habilitan cálculo. No hay neteo de notas de crédito, proporción fiscal, compensación ni doble conteo autorizado.");
 return b.ToString();}
 /// <summary>
 /// Null means the attribute was absent and empty means it was present with no text, so the two are
 /// printed differently.
 /// </summary>
 static string Value(string value)=>value is null?"No declarado":value.Length==0?"Vacío en XML":Safe(value);
 /// <summary>
 /// Control characters, newlines included, become spaces so that one XML value cannot break the
 /// line layout of the report.
 /// </summary>
 static string Safe(string value)=>new(value.Select(c=>char.IsControl(c)?' ':c).ToArray());}
