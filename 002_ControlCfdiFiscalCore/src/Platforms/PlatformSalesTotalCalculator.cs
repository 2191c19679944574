/*
 * Declares ISR and VAT option enumerations, each defaulting to Unknown.
 */
namespace ControlCfdiFiscal.Core.Platforms;

public enum PlatformIsrOption { Unknown, Provisional, Definitive }
public enum PlatformVatOption { Unknown, General, Definitive }
