/*
 * Records holding a taxpayer's review period together with plain data records for findings, tax
 * lines, concept lines and related invoices. The profile checks its own fields in order and
 * returns the first failure as a Spanish message, or null when all checks pass.
 */
using System.Text.RegularExpressions;

namespace ControlCfdiFiscal.Core;

public sealed record TaxpayerProfile(string Rfc, TaxpayerKind Kind, int Year, int Month)
{
    public string? Validate()
    {
        // The letter prefix is four characters for a persona física and three otherwise, so the
        // six date digits start right after it.
        int dateOffset = Kind == TaxpayerKind.PersonaFisica ? 4 : 3;
        if (string.IsNullOrEmpty(Rfc) || !Enum.IsDefined(Kind) ||
            !Regex.IsMatch(Rfc, $"^[A-ZÑ&]{{{dateOffset}}}[0-9]{{6}}[A-Z0-9]{{3}}$"))
            return "El RFC no corresponde al tipo seleccionado: 13 caracteres para persona física o 12 para persona moral.";
        // The six digits are read as a 20yy date, so 230230 becomes 20230230 and fails as an
        // impossible day.
        if (!DateTime.TryParseExact("20" + Rfc.Substring(dateOffset, 6), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out _))
            return "La fecha incluida en la estructura del RFC no es válida.";
        if (Year is < 2022 or > 2100 || Month is < 1 or > 12)
            return "Selecciona un mes válido y un ejercicio entre 2022 y 2100 para la revisión de CFDI 4.0.";
        return null;
    }
    /// <summary>
    /// Compares only year and month, so any day or time within the period matches.
    /// </summary>
    public bool Contains(DateTime date) => date.Year == Year && date.Month == Month;
    public string Period => $"{Year}-{Month:00}";
}
public sealed record Finding(string Code, string Message, bool BlocksReview = false);
public sealed record TaxLine(string Level, int? ConceptNumber, string Kind, string? Tax, string? Factor,
    decimal? Base, decimal? Rate, decimal? Amount);
public sealed record ConceptLine(int Number, string ProductCode, string Description, decimal Quantity,
    decimal UnitValue, decimal Amount, decimal Discount, string TaxObject);
public sealed record RelatedInvoice(string RelationType, string Uuid);
