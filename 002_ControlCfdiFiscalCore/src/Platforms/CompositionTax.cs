/*
 * Names the two taxes a composition can concern: Isr and Vat.
 */
namespace ControlCfdiFiscal.Core.Platforms;

public enum CompositionTax { Isr, Vat }
