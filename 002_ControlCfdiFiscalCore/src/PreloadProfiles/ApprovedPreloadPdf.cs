/*
 * Record holding a preload PDF's identifying fields, optional tax amounts, sections and notes.
 */
namespace ControlCfdiFiscal.Core.PreloadProfiles;
/// <summary>
/// Money formats an amount through a money-kind PreloadPdfRow, so standalone amounts display like
/// row values.
/// </summary>
public sealed record ApprovedPreloadPdf(string Regime,string Name,string Rfc,string Period,decimal? Isr,decimal? Payroll,decimal? Vat,decimal? Total,IReadOnlyList<PreloadPdfSection> Sections,IReadOnlyList<string> Notes){public static string Money(decimal? value)=>new PreloadPdfRow("",value,PreloadPdfValueKind.Money,null).Display;}
