/*
 * Declares six internal row kinds and three total modes for layouts.
 */
namespace ControlCfdiFiscal.Core;

internal enum Fiscal601RowKind
{
    Normal,
    Title,
    Note,
    Header,
    Section,
    Quantity
}

internal enum Fiscal601Total
{
    None,
    Sum,
    Selected
}
