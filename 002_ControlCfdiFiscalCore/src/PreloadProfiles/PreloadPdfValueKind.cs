/*
 * Declares six kinds of value a preload PDF field can hold.
 */
namespace ControlCfdiFiscal.Core.PreloadProfiles;

public enum PreloadPdfValueKind
{
    Money,
    Number,
    Ratio,
    Percent,
    PercentPoints,
    Text
}
