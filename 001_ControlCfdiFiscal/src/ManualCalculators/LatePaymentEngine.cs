/*
 * Computes the inflation update and late-payment surcharges on one omitted amount paid once after
 * its legal due date. Calculate validates the input, then checks the five-year limit. It picks the
 * INPC pair from the catalog, with the payment-side index tied to a DOF publication dated on or
 * before payment. It then splits the delay into monthly anniversary periods, each priced from the
 * static yearly rate table. Any case it cannot settle returns a Pending evaluation naming the
 * field to review instead of a result.
 */
namespace ControlCfdiFiscal.ManualCalculators;

using System.Globalization;

/// <summary>
/// CFF 17-A and 21: omitted federal liability, fixed legal due date, one payment.
/// This deliberately ignores broader deferrals and installment facilities.
/// </summary>
public static class LatePaymentEngine
{
    /// <summary>
    /// Yearly monthly surcharge rates for 2012 through 2026 (15 keys) in three bands; a start year
    /// outside this range makes Calculate return a refresh-catalog pending.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, decimal> Rates =
        Enumerable.Range(2012, 15).ToDictionary(
            year => year,
            year => year <= 2017 ? 0.0113m
                : year <= 2025 ? 0.0147m
                : 0.0207m);

    /// <summary>
    /// Fixed-width "yyyy-MM" keys sort chronologically under ordinal comparison, which the
    /// publication filters below rely on.
    /// </summary>
    private static string Key(DateOnly date) => date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    /// <summary>
    /// The index for a date is the month before it, e.g. 2024-03-17 maps to "2024-02".
    /// </summary>
    private static string PreviousMonth(DateOnly date) =>
        Key(new DateOnly(date.Year, date.Month, 1).AddMonths(-1));
    private static decimal Cent(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

    public static LatePaymentEvaluation Calculate(
        decimal amount, DateOnly due, DateOnly payment, InpcCatalogSnapshot catalog, DateOnly? today = null)
    {
        // Accepts only positive amounts with at most two decimals, capped at one trillion.
        if (amount <= decimal.Zero || decimal.Round(amount, 2) != amount || amount > 1_000_000_000_000m)
        {
            return LatePaymentEvaluation.Pending("amount", "Captura un importe original mayor que cero y con hasta dos decimales.");
        }
        if (due == default)
        {
            return LatePaymentEvaluation.Pending("due", "Captura el vencimiento legal verificado.");
        }
        if (payment == default)
        {
            return LatePaymentEvaluation.Pending("payment", "Captura la fecha de pago.");
        }
        // The optional today parameter replaces the system date, so callers can pin the "future
        // payment" check.
        if (payment > (today ?? DateOnly.FromDateTime(DateTime.Today)))
        {
            return LatePaymentEvaluation.Pending("payment", "La fecha de pago es futura; aún no hay índices y tasas verificados para ella.");
        }
        // Paying on or before the due date yields factor 1, no update, no surcharge, no periods
        // and a total equal to the original amount.
        if (payment <= due)
        {
            return new LatePaymentEvaluation(new LatePaymentResult(
                amount, due, payment, 1, 0m, amount, 0m, amount,
                WholePesos(amount), null, null, null, null, [], 0m,
                catalog.LastMonth, catalog.Source), null, null);
        }
        // CFF 21 limits the charge to five years after the due date.
        int anniversaryYear = due.Year + 5;
        // DateOnly cannot represent years past 9999, so the anniversary date could not be built.
        if (anniversaryYear > 9999)
        {
            return LatePaymentEvaluation.Pending("due", "El aniversario de cinco años necesita revisión de calendario.");
        }

        // The due day does not exist in the fifth year, e.g. 2024-02-29 against 2029. Payments up
        // to due.AddYears(4) still proceed; later ones need review.
        if (due.Day > DateTime.DaysInMonth(anniversaryYear, due.Month))
        {
            if (payment > due.AddYears(4))
            {
                return LatePaymentEvaluation.Pending("due", "El aniversario de cinco años necesita revisión de calendario.");
            }
        }
        else if (payment > new DateOnly(anniversaryYear, due.Month, due.Day))
        {
            return LatePaymentEvaluation.Pending("due", "Mora superior a cinco años: revisa el supuesto legal antes de calcular.");
        }

        // Due and payment in the same calendar month need no INPC factor, so the index lookup is
        // skipped.
        bool same = due.Year == payment.Year && due.Month == payment.Month;
        string dueKey = PreviousMonth(due);
        string payKey = PreviousMonth(payment);
        decimal dueIndex = 0m, paymentIndex = 0m;
        DofPublication? paymentPublication = null;
        if (!same)
        {
            // A publication clarified later, whose original note was already out on the payment
            // date, makes the applicable index uncertain.
            if (catalog.DofPublications.Any(x => string.CompareOrdinal(x.Key, payKey) <= 0
                    && x.Value.OriginalPublicationDate is { } originalDay
                    && originalDay <= payment
                    && payment < x.Value.Date))
            {
                return LatePaymentEvaluation.Pending("payment",
                    "Una publicación INPC fue aclarada después de esta fecha de pago; revisa el efecto fiscal de la nota original.");
            }
            // The latest INPC officially published in the DOF on or before the payment date applies.
            var used = catalog.DofPublications
                .Where(x => string.CompareOrdinal(x.Key, payKey) <= 0
                    && x.Value.Date <= payment
                    && catalog.Data.ContainsKey(x.Key)
                    && LatePaymentCatalog.IsOfficialDofUrl(x.Value.Url))
                .OrderByDescending(x => x.Key, StringComparer.Ordinal)
                .FirstOrDefault();
            // With no matching publication, FirstOrDefault returns a default pair whose Key is
            // null.
            if (used.Key is null)
            {
                return LatePaymentEvaluation.Pending("payment",
                    "Falta comprobar en DOF qué INPC mensual estaba publicado para esta fecha de pago.");
            }
            // The payment index month becomes the latest one published by the payment date, which
            // can be earlier than the month before payment.
            payKey = used.Key;
            paymentPublication = used.Value;
            if (!catalog.Data.TryGetValue(dueKey, out dueIndex))
            {
                return LatePaymentEvaluation.Pending("refresh-catalog", $"Falta el INPC de {dueKey}.");
            }
            // The publication filter already required this key in catalog.Data, so direct indexing
            // cannot miss.
            paymentIndex = catalog.Data[payKey];
        }

        var periods = new List<LatePaymentPeriod>();
        // Periods start the day after the due date. For due 2024-03-17 and payment 2024-05-20 the
        // loop gives 03-18..04-17, 04-18..05-17 and the fraction 05-18..05-20.
        DateOnly start = due.AddDays(1);
        for (int anniversaryStep = 1; start <= payment; anniversaryStep++)
        {
            // CFF 21: monthly calendar anniversary, not a fixed 30-day count.
            DateOnly monthStart = new DateOnly(due.Year, due.Month, 1).AddMonths(anniversaryStep);
            // The payment falls before the next anniversary's month, so the remaining days close
            // as one fractional period.
            if (payment < monthStart)
            {
                if (!Rates.TryGetValue(start.Year, out decimal currentRate))
                {
                    return LatePaymentEvaluation.Pending(
                        "refresh-catalog", $"Falta tasa de mora verificada para {start.Year}.");
                }
                periods.Add(new LatePaymentPeriod(start, payment, currentRate, true));
                break;
            }
            // The due day is missing in this month, e.g. a due day of 31 against a 30-day month.
            if (due.Day > DateTime.DaysInMonth(monthStart.Year, monthStart.Month))
            {
                // Only a payment inside that missing anniversary's month ends here.
                if (payment.Month == monthStart.Month && payment.Year == monthStart.Year)
                {
                    if (anniversaryStep != 1)
                    {
                        return LatePaymentEvaluation.Pending(
                            "due", "Un aniversario inexistente afecta el conteo de mora; revisa este calendario.");
                    }
                    if (!Rates.TryGetValue(start.Year, out decimal paymentDayRate))
                    {
                        return LatePaymentEvaluation.Pending(
                            "refresh-catalog", $"Falta tasa de mora verificada para {start.Year}.");
                    }
                    periods.Add(new LatePaymentPeriod(start, payment, paymentDayRate, true));
                    break;
                }
                return LatePaymentEvaluation.Pending(
                    "due", "Un aniversario inexistente afecta el conteo de mora; revisa este calendario.");
            }
            DateOnly anniversary = new DateOnly(monthStart.Year, monthStart.Month, due.Day);
            DateOnly end = anniversary < payment ? anniversary : payment;
            // Each period takes the rate of the year it starts in, not the year it ends in.
            if (!Rates.TryGetValue(start.Year, out decimal rate))
            {
                return LatePaymentEvaluation.Pending("refresh-catalog", start.Year < 2012
                    ? $"Revisión histórica requerida: tasa de mora de {start.Year}."
                    : $"Falta tasa de mora verificada para {start.Year}.");
            }

            // A payment exactly on an anniversary closes a full period, not a fraction.
            bool fraction = end < anniversary;
            periods.Add(new LatePaymentPeriod(start, end, rate, fraction));
            if (end == payment)
            {
                break;
            }
            start = anniversary.AddDays(1);
        }
        // The five-year limit allows up to 60 full anniversaries plus a possible fraction; more
        // than 60 entries is sent for review.
        if (periods.Count > 60)
        {
            return LatePaymentEvaluation.Pending("due", "Más de 60 fracciones: revisa el plazo y sus excepciones antes de calcular.");
        }

        decimal factor = 1m;
        // When the payment index is not higher than the due index, the factor stays 1.
        if (!same && paymentIndex > dueIndex)
        {
            decimal raw = paymentIndex / dueIndex;
            // Truncating and rounding to four decimals must agree; otherwise the factor needs review.
            decimal truncated = decimal.Truncate(raw * 10_000m) / 10_000m;
            decimal rounded = decimal.Round(raw, 4, MidpointRounding.AwayFromZero);
            if (truncated != rounded)
            {
                return LatePaymentEvaluation.Pending(
                    "refresh-catalog", "Revisión de precisión: truncar y redondear el factor a cuatro decimales difieren para estos índices.");
            }
            factor = rounded;
        }

        // With 10,000 × 1.0456 the updated amount is 10,456.00 and the update 456.00. Three
        // periods at 0.0147 sum to 0.0441, giving a surcharge of 461.11 and a total of 10,917.11.
        decimal updated = Cent(amount * factor);
        decimal update = updated - amount;
        decimal rateSum = periods.Sum(x => x.Rate);
        // Surcharges apply the sum of the monthly rates to the updated amount, without compounding.
        decimal surcharge = Cent(updated * rateSum);
        decimal total = updated + surcharge;
        return new LatePaymentEvaluation(new LatePaymentResult(
            amount, due, payment, factor, update, updated, surcharge, total, WholePesos(total),
            same ? null : dueKey, same ? null : payKey, same ? null : dueIndex, same ? null : paymentIndex,
            periods, rateSum, catalog.LastMonth, catalog.Source)
            { PaymentIndexPublication = paymentPublication }, null, null);
    }

    /// <summary>
    /// Keeps the cents when they are 0.50 or less and adds one peso above that, e.g. 10,917.50 →
    /// 10,917 and 10,917.51 → 10,918.
    /// </summary>
    public static decimal WholePesos(decimal amount)
    {
        decimal fraction = amount - decimal.Truncate(amount);
        return decimal.Truncate(amount) + (fraction > 0.50m ? decimal.One : decimal.Zero);
    }
}
