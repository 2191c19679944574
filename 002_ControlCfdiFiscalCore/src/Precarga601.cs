namespace ControlCfdiFiscal.Core;

/// <summary>
/// Resultado agrupado de la precarga del 601: IVA agrupado por sentido / impuesto / tasa -> base e importe MXN.
/// </summary>
public sealed record PreVatGroup(
    string Sentido,
    string Tipo,
    string Factor,
    decimal? Tasa,
    decimal? BaseMxn,
    decimal? IvaMxn,
    string Uuids);

/// <summary>
/// El insumo leido del dossier persistido: una proyeccion de las tablas fuente, nunca un
/// recalculo. La logica de la precarga 601 es esta misma agrupacion.
/// </summary>
public sealed record Precarga601Data(
    Dossier Dossier,
    IReadOnlyList<PreDocument> Documentos,
    IReadOnlyList<PreTax> Impuestos,
    IReadOnlyList<PrePayment> Pagos,
    IReadOnlyList<PrePayroll> Nomina,
    IReadOnlyList<PreIssue> Avisos)
{
    /// <summary>Ingresos: emitidos tipo I del anio del dossier, hasta el mes del dossier.</summary>
    public IEnumerable<PreDocument> Ingresos => Documentos.Where(x =>
        x.Tipo == "I" && x.Sentido == "Emitido" && x.Fecha.Year == Dossier.Profile.Year && x.Fecha.Month <= Dossier.Profile.Month);

    /// <summary>Gastos: recibidos tipo I cuya fecha cae en el periodo del dossier.</summary>
    public IEnumerable<PreDocument> Gastos => Documentos.Where(x =>
        x.Tipo == "I" && x.Sentido == "Recibido" && Dossier.Profile.Contains(x.Fecha));

    /// <summary>El flujo de IVA: impuestos candidatos de flujo con impuesto 002.</summary>
    public IEnumerable<PreTax> Flujo => Impuestos.Where(x => x.CandidatoFlujo && x.Impuesto == "002");

    /// <summary>Base e importe MXN por sentido / tipo / factor / tasa.</summary>
    public IEnumerable<PreVatGroup> IvaPorTasa => Flujo
        .GroupBy(x => (x.Sentido, x.Tipo, x.Factor, x.Tasa))
        .Select(g => new PreVatGroup(
            g.Key.Sentido,
            g.Key.Tipo,
            g.Key.Factor,
            g.Key.Tasa,
            Suma(g.Select(x => x.BaseMxn)),
            Suma(g.Select(x => x.ImporteMxn)),
            string.Join(" ", g.SelectMany(x => new[] { x.Uuid, x.IdDocumento }).Where(x => x.Length > 0).Distinct())))
            ;

    public static decimal? Suma(IEnumerable<decimal?> valores)
    {
        var l = valores.ToArray();
        // Null when there are no values or any value is null, so an empty group never reads as
        // zero: [100, 50] gives 150, [100, null] gives null, [] gives null.
        return l.Length > 0 && !l.Any(x => x is null) ? l.Sum(x => x!.Value) : null;
    }

    /// <summary>IVA no exento del flujo para un sentido y tipo; NULL si no hay flujo en ese sentido o falta algun importe.</summary>
    public decimal? Iva(string sentido, string tipo)
    {
        // Null means no flow at all in this direction. A direction that has flow but no rows of
        // the requested type returns 0 instead.
        if (!Flujo.Any(x => x.Sentido == sentido))
        {
            return null;
        }

        var valores = Flujo.Where(x => x.Sentido == sentido && x.Tipo == tipo && x.Factor != "Exento")
            .Select(x => x.ImporteMxn).ToArray();
        return !valores.Any(x => x is null) ? valores.Sum(x => x!.Value) : null; // Sum de vacio == 0
    }

    internal static decimal? SumaConCero(IEnumerable<decimal?> v)
    {
        var l = v.ToArray();
        // Unlike Suma, an empty sequence gives 0, so a group without retentions subtracts nothing.
        return l.Any(x => x is null) ? null : l.Sum(x => x!.Value);
    }

    /// <summary>
    /// IVA potencial de los traslados recibidos no exentos marcados como candidato bancario,
    /// agrupados por comprobante, fuente, pago y renglon, menos sus retenciones. NULL si no hay
    /// traslados, si alguno no tiene marca, si falta un importe o si la retencion supera al traslado.
    /// </summary>
    public decimal? PotencialBancario()
    {
        var candidatos = Flujo.Where(x => x.Sentido == "Recibido" && x.Tipo == "Traslado" && x.Factor != "Exento")
            .ToArray();
        // A single candidate with an unset bank mark voids the whole result, even though only rows
        // marked true are summed below; rows marked false are excluded but still must carry a
        // mark.
        if (candidatos.Length == 0 || candidatos.Any(x => x.CandidatoBancario is null))
        {
            return null;
        }

        var total = 0m;
        foreach (var grupo in candidatos.Where(x => x.CandidatoBancario == true)
            .GroupBy(x => (x.Uuid, x.IdDocumento, x.Fuente, x.Pago, x.Renglon)))
        {
            var t = SumaConCero(grupo.Select(x => x.ImporteMxn));
            // Retentions are matched on the same five-part key as the group; a group with no
            // retention rows gets 0 here, so e.g. t = 160, r = 0 adds 160.
            var r = SumaConCero(Flujo.Where(x => x.Sentido == "Recibido" && x.Tipo == "Retención"
                && x.Uuid == grupo.Key.Uuid && x.IdDocumento == grupo.Key.IdDocumento
                && x.Fuente == grupo.Key.Fuente && x.Pago == grupo.Key.Pago && x.Renglon == grupo.Key.Renglon).Select(x => x.ImporteMxn));
            // One group whose retention exceeds its transfer makes the whole result null instead
            // of being skipped or clamped.
            if (t is null || r is null || r > t)
            {
                return null;
            }

            // A transfer of 160 with a 16 retention adds 144.
            total += t.Value - r.Value;
        }

        return total; // Sum de vacio == 0
    }
}
