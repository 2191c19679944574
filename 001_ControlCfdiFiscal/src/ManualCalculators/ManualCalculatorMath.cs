/*
 * Declares ManualRegime, six values numbered 0 to 5, and SalaryPeriod, with four values.
 */
namespace ControlCfdiFiscal.ManualCalculators;

public enum ManualRegime { Pm601, ResicoPf, ResicoPm, Pf612, Platform625, Rental606 }

public enum SalaryPeriod { Weekly, TenDay, Fortnight, Monthly }
