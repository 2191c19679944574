/*
 * Integer constants that follow ManualRegime's order from 0 to 5, with Importer at -1 and Home at
 * 6.
 */
namespace ControlCfdiFiscal;

static class ModuleIndex
{
    internal const int Importer = -1, Pm601 = 0, ResicoPf = 1, ResicoPm = 2, Pf612 = 3, Platform625 = 4, Rental606 = 5, Home = 6; }
