/*
 * Builds the UTF-8 bytes of a one-concept CFDI 4.0 income invoice in MXN, carrying a stamp
 * complement with the given UUID, for tests to write to disk or pass to converters. VAT is always
 * 16 % of the subtotal, and an optional IVA withholding appears both in the concept and in the
 * document totals and lowers the total.
 */
using System.Text;

namespace ControlCfdiFiscal.Tests;

/// <summary>Builds small CFDI 4.0 invoices for the tests.</summary>
static class CfdiSamples
{
    /// <summary>
    /// The date is used both as the invoice date and as the stamp date. The regimes fill the
    /// issuer's RegimenFiscal and the recipient's RegimenFiscalReceptor.
    /// </summary>
    public static byte[] Invoice(string uuid, string issuer, string recipient, decimal subtotal, string date = "2025-03-10T10:00:00", string issuerRegime = "601", string recipientRegime = "601", decimal withheldVat = 0m)
    {
        // Amounts are rounded to cents. For example, a subtotal of 1000 gives a VAT of 160 and a
        // total of 1160; the same subtotal with 100 withheld gives a total of 1060.
        decimal vat = Math.Round(subtotal * 0.16m, 2), total = subtotal + vat - withheldVat;
        // A concept-level IVA withholding, with its document total, when one is asked for.
        string conceptWithholding = withheldVat == 0 ? "" : $"""<cfdi:Retenciones><cfdi:Retencion Base="{subtotal:0.00}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="{withheldVat / subtotal:0.000000}" Importe="{withheldVat:0.00}"/></cfdi:Retenciones>""";
        // The document-level withholding carries only the tax and the amount, while the
        // concept-level one also states the base and the rate. That rate is withheldVat /
        // subtotal, so asking for a withholding on a zero subtotal throws DivideByZeroException.
        string withholding = withheldVat == 0 ? "" : $"""<cfdi:Retenciones><cfdi:Retencion Impuesto="002" Importe="{withheldVat:0.00}"/></cfdi:Retenciones>""";
        string xml = $"""
            <?xml version="1.0" encoding="utf-8"?>
            <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital" Version="4.0" Fecha="{date}" SubTotal="{subtotal:0.00}" Moneda="MXN" Total="{total:0.00}" TipoDeComprobante="I" Exportacion="01" MetodoPago="PUE" FormaPago="03" LugarExpedicion="64000" NoCertificado="00001000000500000000" Certificado="x" Sello="x">
              <cfdi:Emisor Rfc="{issuer}" Nombre="EMISOR" RegimenFiscal="{issuerRegime}"/>
              <cfdi:Receptor Rfc="{recipient}" Nombre="RECEPTOR" DomicilioFiscalReceptor="64000" RegimenFiscalReceptor="{recipientRegime}" UsoCFDI="G03"/>
              <cfdi:Conceptos>
                <cfdi:Concepto ClaveProdServ="80111600" Cantidad="1" ClaveUnidad="E48" Descripcion="Servicio" ValorUnitario="{subtotal:0.00}" Importe="{subtotal:0.00}" ObjetoImp="02">
                  <cfdi:Impuestos><cfdi:Traslados><cfdi:Traslado Base="{subtotal:0.00}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="{vat:0.00}"/></cfdi:Traslados>{conceptWithholding}</cfdi:Impuestos>
                </cfdi:Concepto>
              </cfdi:Conceptos>
              <cfdi:Impuestos TotalImpuestosTrasladados="{vat:0.00}"{(withheldVat == 0 ? "" : $" TotalImpuestosRetenidos=\"{withheldVat:0.00}\"")}>{withholding}<cfdi:Traslados><cfdi:Traslado Base="{subtotal:0.00}" Impuesto="002" TipoFactor="Tasa" TasaOCuota="0.160000" Importe="{vat:0.00}"/></cfdi:Traslados></cfdi:Impuestos>
              <cfdi:Complemento><tfd:TimbreFiscalDigital Version="1.1" UUID="{uuid}" FechaTimbrado="{date}" RfcProvCertif="SAT970701NN3" SelloCFD="x" NoCertificadoSAT="00001000000500000000" SelloSAT="y"/></cfdi:Complemento>
            </cfdi:Comprobante>
            """;
        // Decimals are formatted in the current culture, so a culture that writes decimal commas
        // would give "1000,00". Replacing every comma turns that into "1000.00" for the XML.
        return Encoding.UTF8.GetBytes(xml.Replace(",", "."));
    }
}
