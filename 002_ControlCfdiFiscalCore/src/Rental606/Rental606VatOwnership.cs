/*
 * Records, in one process-wide set, which taxpayers' combined VAT belongs to an open rental file,
 * so it is not confirmed twice.
 */
namespace ControlCfdiFiscal.Core.Rental606;
public static class Rental606VatOwnership
{
    public const string Reason="IVA compuesto606+612/625 pertenece al expediente Arrendamiento606 abierto; no confirmar un segundo IVA ni aplicar gasto/retención/saldo dos veces.";
    private static readonly HashSet<TaxpayerProfile> Owners=new();
    /// <summary>
    /// Only a true 612 or 625 flag claims the taxpayer; null counts as no.
    /// </summary>
    public static void Claim(Rental606Session s){if(s.Profile.Taxpayer is var p&&(s.Profile.HasGeneral612Income==true||s.Profile.HasPlatform625Income==true))Owners.Add(p);}
    public static bool Owns(TaxpayerProfile p)=>Owners.Contains(p);
}
