using System.Numerics;
using System.Globalization;


namespace ControlCfdiFiscal.Core;

/// <summary>Intervalo que puede escogerse para el tipo de cambio P/DR cuando el CFDI declara sus
/// decimales, sin suponer punto medio.</summary>
public static class PaymentConversionBounds
{
    internal static bool IsValidOperativeCurrency(string? currency)
    {
        return currency is "MXN" or "USD" or "EUR";
    }

    /// <summary>Agrega el intervalo de cada DR convertido en un pago mixto.</summary>
    public static bool TryAggregate(
        string paymentCurrency,
        IReadOnlyList<Document> documents,
        out Bounds? bounds)
    {
        bounds = null;
        // Fails unless at least one document is in a currency other than the payment, so an
        // all-same-currency payment never aggregates.
        if (!IsValidOperativeCurrency(paymentCurrency) || documents is null || documents.Count == 0 ||
            documents.Any(d => d is null || !IsValidOperativeCurrency(d.Currency)) ||
            !documents.Any(d => d.Currency != paymentCurrency))
        {
            return false;
        }

        decimal lower = 0m;
        decimal upper = 0m;
        try
        {
            foreach (var document in documents)
            {
                var sameCurrency = document.Currency == paymentCurrency;
                if (!TryCalculate(document.Paid, document.Equivalence, sameCurrency, out var bound))
                {
                    return false;
                }
                // Sums each document's lower and upper bound; the decimal additions can overflow,
                // which the catch turns into false.
                lower += bound!.Lower;
                upper += bound.Upper;
            }
        }
        catch (OverflowException)
        {
            return false;
        }

        bounds = new Bounds(lower, upper);
        return true;
    }

    /// <summary>Calcula el intervalo admisible para un pago con ImpPagado y EquivalenciaDR hasta 6 y 10 decimales.</summary>
    public static bool TryCalculate(string paid, string equivalence, bool sameCurrencyInMixedPayment, out Bounds? bounds)
    {
        bounds = null;
        if (!TryLiteral(paid, 6, out var paidDigits, out var paidDecimals) ||
            !TryLiteral(equivalence, 10, out var equivalenceDigits, out var equivalenceDecimals))
        {
            return false;
        }

        // A same-currency document must declare exactly 1 at whatever precision it uses, e.g.
        // "1.00" gives 100 against 10^2; it is then treated as 1 with 10 decimals.
        if (sameCurrencyInMixedPayment)
        {
            // El factor observable es exactamente 1 y queda acotado por la precisión de los decimales.
            if (equivalenceDigits != BigInteger.Pow(10, equivalenceDecimals))
            {
                return false;
            }

            equivalenceDecimals = 10;
            equivalenceDigits = BigInteger.Pow(10, equivalenceDecimals);
        }

        // Normaliza a 16 decimales: unidades de 10^-16.
        var paidScaled = paidDigits * BigInteger.Pow(10, 16 - paidDecimals);
        // The scale of 16 exceeds both maximum decimal counts (6 and 10), so each exponent stays
        // non-negative and the half-unit is an exact integer.
        var equivalenceScaled = equivalenceDigits * BigInteger.Pow(10, 16 - equivalenceDecimals);
        var paidHalfUnit = BigInteger.Pow(10, 16 - paidDecimals) / 2;
        var equivalenceHalfUnit = BigInteger.Pow(10, 16 - equivalenceDecimals) / 2;

        // Cota entera exacta: el mínimo divide el importe mínimo entre el tipo de cambio máximo
        // y el máximo divide el importe máximo entre el tipo de cambio mínimo.
        var minimumScaled = paidScaled - paidHalfUnit;
        // The upper edge of a rounding interval is half-open, so one scaled unit is subtracted to
        // stay inside it.
        var maximumScaledNumerator = equivalenceScaled + equivalenceHalfUnit - 1;
        var maximumScaled = paidScaled + paidHalfUnit - 1;
        var minimumRateNumerator = equivalenceScaled - equivalenceHalfUnit;
        if (minimumScaled < 0 || maximumScaledNumerator <= 0 || minimumRateNumerator <= 0)
        {
            return false;
        }

        // Truncating division rounds the minimum down to whole cents.
        var minimumCents = minimumScaled * 100 / maximumScaledNumerator;
        var maximumCents = BigInteger.DivRem(maximumScaled * 100, minimumRateNumerator, out var rest);
        // Rounds the maximum half-up to the nearest cent. Example: paid 10.00 at rate 2 gives
        // 999.5.../2 hundredths, so it rounds to 5.00.
        if (rest * 2 >= minimumRateNumerator)
        {
            maximumCents++;
        }

        try
        {
            var minimum = (decimal)minimumCents / 100m;
            var maximum = (decimal)maximumCents / 100m;
            // Wide rate intervals on tiny amounts can invert the rounded bounds; that case is
            // rejected rather than swapped.
            if (minimum > maximum)
            {
                return false;
            }

            bounds = new Bounds(minimum, maximum);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    private static bool TryLiteral(string? literal, int maximumDecimals, out BigInteger value, out int decimals)
    {
        value = 0;
        decimals = 0;
        // The 48-character cap bounds BigInteger size before parsing.
        if (string.IsNullOrEmpty(literal) || literal.Length > 48)
        {
            return false;
        }

        var dot = literal.IndexOf('.');
        // A leading or trailing dot is rejected, so both sides of the dot hold at least one digit.
        if (dot == 0 || dot == literal.Length - 1)
        {
            return false;
        }

        decimals = dot < 0 ? 0 : literal.Length - dot - 1;
        if (decimals > maximumDecimals)
        {
            return false;
        }

        for (var i = 0; i < literal.Length; i++)
        {
            if (i != dot && (literal[i] < '0' || literal[i] > '9'))
            {
                return false;
            }
        }

        // Only ASCII digits remain after removing the single dot; zero is rejected, so any divisor
        // derived from it stays positive.
        return BigInteger.TryParse(literal.Replace(".", ""), NumberStyles.None, CultureInfo.InvariantCulture, out value) &&
            value > 0;
    }

    /// <summary>DR de un pago, con su importe, su equivalencia y su moneda.</summary>
    public sealed record Document(string Paid, string Equivalence, string Currency);

    /// <summary>Intervalo cerrado de importes admisibles.</summary>
    public sealed record Bounds(decimal Lower, decimal Upper)
    {
        public bool Contains(decimal amount) => amount >= Lower && amount <= Upper;
    }
}
