/*
 * Pairs an Excel format value with a display name and description.
 */
namespace ControlCfdiFiscal.Core;

public sealed record GeneralExcelFormatChoice(GeneralExcelFormat Value, string Name, string Description);
