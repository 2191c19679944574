/*
 * Lists six preload profiles; Pm601, listed first, is the default.
 */
namespace ControlCfdiFiscal.Core.PreloadProfiles;
public enum PreloadProfile
{
    Pm601,
    ResicoPf,
    ResicoPm,
    Pf612,
    Platform625,
    Rental606
}
