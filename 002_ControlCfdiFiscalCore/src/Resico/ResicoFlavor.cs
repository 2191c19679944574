/*
 * Chooses the PersonaFisica or PersonaMoral variant; PersonaFisica is the default value.
 */
namespace ControlCfdiFiscal.Core.Resico;

public enum ResicoFlavor { PersonaFisica, PersonaMoral }
