/*
 * Declares four composition routes; Pending, listed first, is the default value.
 */
namespace ControlCfdiFiscal.Core.Platforms;

public enum CompositionRoute
{
    Pending,
    PlatformOnly,
    General612Mixed,
    SeparateOtherObligation
}
