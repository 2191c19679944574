/*
 * Names three Excel output formats: summary, concepts and complete.
 */
namespace ControlCfdiFiscal.Core;

public enum GeneralExcelFormat
{
    Summary,
    Concepts,
    Complete
}
