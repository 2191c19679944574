/*
 * Chooses between the PersonaFisica and PersonaMoral variants; PersonaFisica is the default.
 */
namespace ControlCfdiFiscal.Core.PfGeneral;

public enum Pf612Flavor
{
    PersonaFisica,
    PersonaMoral
}
