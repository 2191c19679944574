/*
 * Holds the rental taxpayer's RFC, kind and regime, and enforces that only a persona física in
 * 2026 with the supported regime is accepted. FromProfile builds and validates one from a
 * TaxpayerProfile, and Matches compares it with a profile for a given period.
 */
namespace ControlCfdiFiscal.Core;

public sealed record RentalTaxpayerIdentity(string Rfc, TaxpayerKind Kind, string Regime)
{
    public const string SupportedRegime = "PF_RENTAL_MONTHLY_2026";

    /// <summary>
    /// Throws ArgumentException unless the RFC passes TaxpayerProfile validation, has 13 characters
    /// with no control characters, and is not one of the two listed literals. Kind, year and regime
    /// must also match.
    /// </summary>
    public void Validate(int year, int month)
    {
        var rfcOk = new TaxpayerProfile(Rfc, Kind, year, month).Validate() is null && Rfc.Length == 13
            && !Rfc.Any(char.IsControl);
        if (!rfcOk || Kind != TaxpayerKind.PersonaFisica || year != 2026
            || Regime != SupportedRegime || Rfc is "XAXX010101000" or "XEXX010101000")
        {
            throw new ArgumentException("Identifica una persona física con RFC propio válido, ejercicio 2026 y alcance de arrendamiento mensual. No se admiten RFC genéricos ni se infiere el régimen del RFC.");
        }
    }

    /// <summary>
    /// Always assigns SupportedRegime, so the regime check cannot fail here. The RFC, kind and
    /// period checks can still throw.
    /// </summary>
    public static RentalTaxpayerIdentity FromProfile(TaxpayerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var identity = new RentalTaxpayerIdentity(profile.Rfc, profile.Kind,
            RentalTaxpayerIdentity.SupportedRegime);
        identity.Validate(profile.Year, profile.Month);
        return identity;
    }

    /// <summary>
    /// Compares the RFC case-sensitively and ignores Regime.
    /// </summary>
    public bool Matches(TaxpayerProfile profile, int year, int month)
        => Rfc == profile.Rfc && Kind == profile.Kind && year == profile.Year && month == profile.Month;
}
