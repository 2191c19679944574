/*
 * Pairs the follow-up and Excel results. Publication is optional, set only through init, and
 * otherwise null.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services
{
    internal sealed record SatDesktopDownloadResult(GeneralSatFollowUpResult FollowUp, GeneralSatExcelResult Excel)
    {
        internal OrganizedOutputResult? Publication { get; init; }
        public override string ToString() => "Resultado de descarga local (datos omitidos)";
    }
}
