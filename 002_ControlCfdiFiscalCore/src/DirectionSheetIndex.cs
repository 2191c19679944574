namespace ControlCfdiFiscal.Core;

/// <summary>
/// Auxiliares reutilizables en las hojas por dirección. Indexar sólo las
/// filas que coinciden con la referencia evita <c>INDEX/AGGREGATE</c> sobre toda la
/// columna A cuando existen muchas CFDI de una dirección.
/// </summary>
internal static class DirectionSheetIndex
{
    /// <summary>Índices absolutos de las fuentes cuyo RFC de la parte es exactamente el referido.</summary>
    internal static int[] Matches(IReadOnlyList<string> parties, string referenceRfc)
    {
        // An empty reference RFC matches nothing, not rows with empty parties.
        if (string.IsNullOrWhiteSpace(referenceRfc)) return [];
        return Enumerable.Range(0, parties.Count)
            .Where(i => string.Equals(parties[i], referenceRfc, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Fórmula que prepara, en una columna auxiliar, los
    /// índices absolutos (1.., o vacío) de las fuentes que pertenecen a la dirección, en
    /// orden. Vectoriza sólo la columna de la parte;
    /// el valor a mostrar se rehidrata con INDICE sobre las columnas escalares por índice.
    /// </summary>
    internal static string IndexFormula(
        string partyColumn,
        int outputRow,
        int sourceCount,
        string helperColumn)
    {
        // Data starts at row 5, so source i lands on row i+4; for example 10 sources give rows 5
        // to 14. The range is at least 5:5 even with no sources.
        var lastRow = Math.Max(5, sourceCount + 4);
        var rowRange = $"'Importador CFDI'!$A$5:$A${lastRow}";
        var partyRange = $"'Importador CFDI'!${partyColumn}$5:${partyColumn}${lastRow}";
        // AGGREGATE 15 is SMALL ignoring errors: non-matching rows divide by zero and drop out,
        // and the k-th match comes from the count of helper rows down to this one.
        return $"IF('Importador CFDI'!$D$2=\"\",\"\",IFERROR(" +
               $"_xlfn.AGGREGATE(15,6,(ROW({rowRange})-4)/" +
               $"({partyRange}='Importador CFDI'!$D$2),ROWS(${helperColumn}$2:{helperColumn}{outputRow})),\"\"))";
    }

    /// <summary>
    /// Fórmula que rehidrata el valor de una columna escalar mediante el índice juntado en
    /// la auxiliar, de modo que sólo se accede a lo que en verdad se muestra.
    /// </summary>
    internal static string ValueFormula(
        string sourceColumn,
        int outputRow,
        int sourceCount,
        string helperColumn)
    {
        var lastRow = Math.Max(5, sourceCount + 4);
        var sourceRange = $"'Importador CFDI'!${sourceColumn}$5:${sourceColumn}${lastRow}";
        var indexed = $"INDEX({sourceRange},${helperColumn}{outputRow})";
        // Blank helper cells stay blank, and COUNTA keeps empty source cells from showing as 0.
        return $"IF(${helperColumn}{outputRow}=\"\",\"\",IF(COUNTA({indexed})=0,\"\",{indexed}))";
    }
}
