/*
 * Turns a LatePaymentResult into a two-page report snapshot. The summary page holds the captured
 * data and the result. The procedures page holds the INPC proof, the per-period table and the
 * surcharge totals, plus fixed notes on the calculator's limits and sources. Money lines use the M
 * helper, text lines the T helper, and dates go through D.
 */
namespace ControlCfdiFiscal.ManualCalculators;

public static class LatePaymentReportFactory
{
    private static ReportLine M(string label, decimal value, string style = "") =>
        new(label, value, "money", style);
    private static ReportLine T(string label, string value) => new(label, value, "text");

        /// <summary>
        /// The optional concept adds a capture line only when it is not blank. The generated time
        /// defaults to the current local time.
        /// </summary>
        public static CalculatorReportSnapshot Create(LatePaymentResult r, ReportIdentity identity,
            string? concept = null, DateTimeOffset? generated = null)
    {
        var capture = new List<ReportLine>
        {
            M("Importe original a cargo", r.Original),
            T("Vencimiento legal confirmado", D(r.Due)),
            T("Fecha de pago", D(r.Payment))
        };
        if (!string.IsNullOrWhiteSpace(concept))
        {
            capture.Add(T("Periodo / concepto", concept.Trim()));
        }
        var result = new List<ReportLine>
        {
            M("Importe original", r.Original),
            new("Factor de actualización", r.Factor, "coefficient"),
            M("Actualización", r.Update), M("Contribución actualizada", r.Updated),
            new("Meses o fracciones de mora", r.Periods.Count, "number"),
            M("Recargos", r.Surcharge), M("Total calculado", r.Total, "total"),
            M("Ajuste separado para pago, CFF 20", r.PaymentPesos)
        };
        var proof = new List<ReportLine>();
        // The engine leaves these months null for same-month payments, so the INPC lines appear
        // only when both indexes were used.
        if (r.DueIndexMonth is { } dueMonth && r.PaymentIndexMonth is { } payMonth)
        {
            proof.Add(new($"INPC de {dueMonth}", r.DueIndex, "coefficient"));
            proof.Add(new($"INPC de {payMonth}", r.PaymentIndex, "coefficient"));
        }
        if (r.PaymentIndexPublication is { } published)
        {
            proof.Add(T("Publicación DOF del INPC aplicado", D(published.Date)));
            proof.Add(T("Nota oficial DOF", published.Url));
            // A clarified publication also reports its original note; a missing original URL is
            // shown as an empty string.
            if (published.OriginalPublicationDate is { } originalDate)
            {
                proof.Add(T("Publicación original aclarada", D(originalDate)));
                proof.Add(T("Nota DOF original", published.OriginalPublicationUrl ?? ""));
            }
        }
        proof.Add(new("Factor aplicado", r.Factor, "coefficient"));
        proof.Add(M("Importe original × factor", r.Updated));
        proof.Add(M("Actualización", r.Update, "emphasis"));
        // Each period becomes a row numbered from 1, with " · fracción" marking partial months.
        // The start, end and rate cells match the four-column header given for this section.
        var monthly = r.Periods.Select((v, i)
            => new ReportLine((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + (v.Fraction
                ? " · fracción" : ""), new ReportValue[]
            {
                new(D(v.Start), "text"),
                new(D(v.End), "text"), new(v.Rate, "fractionPercent")
            })).ToArray();
        var totals = new List<ReportLine>
        {
            M("Base de recargos", r.Updated), new("Suma de tasas mensuales", r.RateSum, "fractionPercent"),
            M("Recargos sin capitalizar", r.Surcharge, "emphasis"),
            M("Total con centavos", r.Total, "total")
        };
        var limits = new[]
        {
            "Una contribución federal omitida y un pago único. Sin abonos, compensaciones, prórroga, multas ni gastos de ejecución.",
            "El vencimiento legal fue capturado; esta calculadora no determina la fecha límite de cada obligación.",
            "Ajuste separado CFF 20: de 1 a 50 centavos baja al peso; de 51 a 99 sube.",
            "INPC serie SP1, base Segunda quincena de julio de 2018 = 100. Último mes: " + r.CatalogMonth + ". Fuente: " + r.CatalogSource,
            "CFF 17-A y 21; RCFF 16. Cálculo revisable, no declaración ni línea de captura."
        };
        return new CalculatorReportSnapshot("Actualización y recargos", D(r.Due) + " a " + D(r.Payment),
            identity.Copy(), false, generated ?? DateTimeOffset.Now,
            new ReportPage[] { new("Resumen", new ReportSection[]
            {
                new("Datos capturados", capture), new("Resultado", result)
            }, Array.Empty<string>()),
                new("Procedimientos", new ReportSection[]
                {
                new("Factor y actualización", proof),
                    new("Meses o fracciones de mora", monthly,
                        new[] { "N.º", "Inicio", "Fin", "Tasa" }),
                    new("Recargos y total", totals)
                }, limits) });
    }

    /// <summary>
    /// Day/month/year format with the invariant culture, so output does not depend on the machine's
    /// locale.
    /// </summary>
    internal static string D(DateOnly d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
