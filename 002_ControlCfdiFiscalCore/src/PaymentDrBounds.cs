using System.Numerics;
using System.Globalization;


namespace ControlCfdiFiscal.Core;
/// <summary>Comprueba que un importe corresponda a base*tipo de cambio dentro de la tolerancia de
/// redondeo de la base. Todo en aritmética entera (BigInteger).</summary>
public static class PaymentDrBounds
{
    /// <summary>Devuelve false si algún literal no es válido; within indica si amount cae en basis * rate,
    /// con basis ± media unidad de su último decimal.</summary>
    public static bool TryCheck(string? basis, string? rate, string? amount, out bool within)
    {
        within = false;
        // Only the base must be positive; a zero rate or amount parses and is compared normally.
        if (!Parse(basis, out var basisCount, out var basisDecimals) || basisCount <= 0 ||
            !Parse(rate, out var rateCount, out var rateDecimals) ||
            !Parse(amount, out var amountCount, out var amountDecimals))
        {
            return false;
        }
        // The 12-digit scale exceeds the 6-decimal parse cap, so the base half-unit is an exact
        // integer.
        const int factor = 12;
        var scale = BigInteger.Pow(10, factor);
        var basisLow = basisCount * BigInteger.Pow(10, factor - basisDecimals);
        var basisHalf = BigInteger.Pow(10, factor - basisDecimals) / 2;
        var unit = scale * BigInteger.Pow(10, rateDecimals);
        var amountScale = BigInteger.Pow(10, amountDecimals);
        // Multiplying by 10^amountDecimals expresses the bounds in the amount's own last-digit
        // units. Example: basis 10.5, rate 2, amount 21.0 gives bounds 20.9 to 21.1.
        var lowerNumerator = (basisLow - basisHalf) * rateCount * amountScale;
        var lower = lowerNumerator / unit;
        var upperNumerator = (basisLow + basisHalf - 1) * rateCount * amountScale;
        // The upper bound rounds up on any remainder so that equality at the edge still counts as
        // within.
        var upper = BigInteger.DivRem(upperNumerator, unit, out var remainder);
        if (remainder > 0)
        {
            upper += 1;
        }
        within = amountCount >= lower && amountCount <= upper;
        return true;
    }

    private static bool Parse(string? text, out BigInteger value, out int decimals)
    {
        value = 0;
        decimals = 0;
        if (string.IsNullOrEmpty(text) || text.Length > 48)
        {
            return false;
        }
        var dot = text.IndexOf('.');
        if (dot == 0 || dot == text.Length - 1)
        {
            return false;
        }
        decimals = dot < 0 ? 0 : text.Length - dot - 1;
        // Every literal here, including the rate, is limited to 6 decimals.
        if (decimals > 6)
        {
            return false;
        }
        for (var i = 0; i < text.Length; i++)
        {
            if (i != dot && (text[i] < '0' || text[i] > '9'))
            {
                return false;
            }
        }
        return BigInteger.TryParse(text.Replace(".", ""), NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
