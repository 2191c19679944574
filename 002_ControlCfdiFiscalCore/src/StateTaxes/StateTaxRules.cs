/*
 * Keeps a fixed, ordered table of state tax rules and resolves one for a state, tax kind, year,
 * month and mode. Get walks the Verified array with FirstOrDefault and returns the first entry
 * whose state, kind, year and mode are equal to the request and whose inclusive
 * FromMonth..ThroughMonth range holds the month. When nothing matches, it builds a
 * PendingVerification rule instead. That rule has a null rate, an empty mode, the Paid moment,
 * Monthly frequency, and a range covering only the requested month. VerifiedRules hands out the
 * same array instance typed as read-only, so both public members read one shared static table.
 */
using System.Collections.Generic;
using System.Linq;

namespace ControlCfdiFiscal.Core.StateTaxes;

/// <summary>
/// Reglas verificadas para impuestos sobre nóminas e hospedaje.
/// Las condiciones de entidad/modalidad/servicio son obligatorias; no se generalizan.
/// </summary>
public static class StateTaxRules
{
    /// <summary>
    /// Source reference for the Ciudad de México Isn entry and its four Ish entries. Those Ish
    /// entries share one rate across three modes and use a higher rate for "Casa/departamento".
    /// </summary>
    private const string Cdmx = "https://cdmxassets.s3.us-east-1.amazonaws.com/media/files-pdf/marco_normativo2026/01_CODIGO_FISCAL_2026.pdf";
    /// <summary>
    /// Source reference for the Estado de México Isn entry and its five Ish entries. All five carry
    /// the same rate across every listed mode, including "Villa".
    /// </summary>
    private const string Mex = "https://legislacion.congresoedomex.gob.mx/storage/documentos/legislacion/7-C%C3%93DIGO%20FINANCIERO.doc";
    /// <summary>
    /// Source reference used only by the Quintana Roo Isn entry. That state's Ish entries take
    /// QrooIsh instead, so each kind points at its own document.
    /// </summary>
    private const string QrooIsn = "https://documentos.congresoqroo.gob.mx/leyes/L167-XVIII-20251216-L1820251216190-Ley-del-Impuesto-sobre-N%C3%B3minas.pdf";
    /// <summary>
    /// Source reference for the five Quintana Roo Ish entries. Among them, "Casa/departamento" and
    /// "Villa" carry a higher rate than the other three modes.
    /// </summary>
    private const string QrooIsh = "https://documentos.congresoqroo.gob.mx/leyes/L187-XVIII-20251216-L1820251216189-Ley-del-Impuesto-al-Hospedaje.pdf";
    /// <summary>
    /// Source reference for the Guanajuato Isn entry and its four Ish entries. Guanajuato has no
    /// "Villa" mode, so an Ish request with that mode falls back to a pending rule.
    /// </summary>
    private const string Gto = "https://finanzas.guanajuato.gob.mx/doc/mrf/LHEG_REF_31Diciembre2025%20Mod.pdf";
    /// <summary>
    /// Source reference for the two Querétaro Isn entries and its five Ish entries. The Isn rule is
    /// split by month: a request for month 1 matches only the 1..1 entry, and months 2 to 12 match
    /// the 2..12 entry. The two entries differ solely in the trailing amount argument.
    /// </summary>
    private const string Qro = "https://site.legislaturaqueretaro.gob.mx/CloudPLQ/InvEst/Leyes/LEY-ID-028.pdf";
    /// <summary>
    /// Source reference for the Hidalgo Isn entry and its three Ish entries. Those Ish entries pass
    /// StateTaxMoment.Exigible explicitly.
    /// </summary>
    private const string Hgo = "https://hacienda.hidalgo.gob.mx/files/servicios/pdf/ProcuraduriaFiscal/2026/7.%20Ley%20de%20Hacienda%20del%20Estado%20de%20Hidalgo.pdf";
    /// <summary>
    /// Source reference for the Guerrero Isn entry, its three additional components and its two Ish
    /// entries. The Isn entry attaches three separate components of .15 each through an object
    /// initializer. Both Ish entries pass EarliestOfPaidExigibleIssued and differ only in rate and
    /// mode.
    /// </summary>
    private const string Gro = "https://www.guerrero.gob.mx/wp-content/uploads/2022/04/L419HEG17-9.pdf";
    /// <summary>
    /// Source reference for the Jalisco Isn entry and its two Ish entries. The Ish entries pass
    /// StateTaxFrequency.Bimonthly, while the Isn entry leaves frequency to the constructor.
    /// </summary>
    private const string Jal = "https://congresoweb.congresojal.gob.mx/BibliotecaVirtual/legislacion/Leyes/Ley%20de%20Hacienda%20del%20Estado%20de%20Jalisco%20-160424.doc";
    /// <summary>
    /// Source reference for the Puebla Isn entry and its two Ish entries, whose hotel and house
    /// modes share one rate.
    /// </summary>
    private const string Pue = "https://ojp.puebla.gob.mx/media/k2/attachments/Ley_de_Hacienda_para_el_Estado_Libre_y_Soberano_de_Puebla_T5_05082024.pdf";
    /// <summary>
    /// Source reference used only by the Baja California Isn entry. That entry is the only one in
    /// the table that passes StateTaxFrequency.Variable.
    /// </summary>
    private const string Bc = "https://www.bajacalifornia.gob.mx/Documentos/hacienda/legislacion-hacendaria/LEY%20DE%20HACIENDA%20DEL%20ESTADO%20DE%20BAJA%20CALIFORNIA.pdf";
    /// <summary>
    /// Source reference for the three Baja California Ish entries, whose modes are "Hotel/hostal",
    /// "Motel" and "Intermediación digital". A request for "Hotel/hostal/motel", the combined mode
    /// other states use, therefore finds no match here and Get returns a pending rule.
    /// </summary>
    private const string Bc2026 = "https://sabg.bajacalifornia.gob.mx/sabgbc/MARCO/Ley_Ingresos2026.pdf";
    private const string Nl = "https://www.hcnl.gob.mx/trabajo_legislativo/leyes/leyes/ley_de_hacienda_del_estado_de_nuevo_leon/";
    /// <summary>
    /// Source reference for the Chiapas Isn entry, both Ish entries and each of their "Adicional"
    /// components. All three Chiapas entries pass Bimonthly and attach one .06 component. Like Baja
    /// California, its Ish modes split "Hotel/hostal" from "Motel".
    /// </summary>
    private const string Chis = "https://www.asechiapas.gob.mx/download/Codigos/CODIGO_FISCAL_EDO_CHIAPAS.pdf";
    /// <summary>
    /// Source reference for the Sinaloa Isn and Ish entries. The Isn entry passes a null rate while
    /// still marked Verified, so a caller cannot tell a verified rule from the pending fallback by
    /// a null rate alone.
    /// </summary>
    private const string Sin = "https://retys.sinaloa.gob.mx/Content/Archivos/094431032025Ley_43ley%20hacienda.pdf";
    /// <summary>
    /// Source reference for the Veracruz Isn entry, its two Ish entries, and the "Adicional
    /// educativo" component of .15 that each of these three attaches.
    /// </summary>
    private const string Ver = "https://www.uphuatusco.edu.mx/apptransparencia/files/2026/articulo15/fraccionI/pdf/CODIGOFINANCIEROVERACRUZ12012026.pdf";
    /// <summary>
    /// Source reference for the Chihuahua Ish entries and for every additional component of the
    /// Chihuahua rules, including those of the Isn entry. Two of the Isn components pass a fourth
    /// argument of .03, which no other component passes. The Ish entries pass
    /// StateTaxMoment.Service, the only entries that do.
    /// </summary>
    private const string Chih = "https://ipagos.chihuahua.gob.mx/ayuda/formatos/Ley_de_Hacienda_del_Estado_de_Chihuahua.pdf";
    /// <summary>
    /// Source reference used only by the main Chihuahua Isn entry. That entry's components point at
    /// Chih, so one rule carries two different source references.
    /// </summary>
    private const string Chih2026 = "https://ihacienda.chihuahua.gob.mx/tfiscal/indtfisc/ley_ingresoschih2026.pdf";

    /// <summary>Resuelve una regla verificada para el periodo solicitado.</summary>
    public static StateTaxRule Get(string state, StateTaxKind kind, int year, int month, string mode)
        => Verified.FirstOrDefault(r => r.State == state && r.Kind == kind && r.Year == year
            && month >= r.FromMonth && month <= r.ThroughMonth && r.Mode == mode)
            ?? new StateTaxRule(state, kind, year, month, month, StateTaxRuleStatus.PendingVerification, null,
                "", "No hay regla verificada para entidad, ejercicio y modalidad", "", "Regla pendiente de verificación",
                StateTaxMoment.Paid, null, StateTaxFrequency.Monthly);

    /// <summary>
    /// Every entry is marked Verified, so PendingVerification comes only from the fallback in Get.
    /// Get compares state and mode with ordinal string equality, so the text must match exactly,
    /// accents and case included. "Queretaro" without the accent, or a mode a state does not list,
    /// yields the fallback. Because Get takes the first match in array order, a later entry whose
    /// month range overlaps one for the same state, kind, year and mode is never returned. Months
    /// outside 1..12 and years other than the one all entries carry also fall through.
    /// </summary>
    private static readonly StateTaxRule[] Verified =
    [
        new("Ciudad de México", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Cdmx,
            "Arts. 156-159; base patronal y erogación territorial revisadas", "General", "2026-10-14"),
        new("Estado de México", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Mex,
            "Arts. 56-59; modalidad general, base pagada territorial revisada", "General", "2026-10-14"),
        new("Quintana Roo", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, QrooIsn,
            "Arts. 2, 4-8 y 17; modalidad general y base territorial revisada", "General", "2026-10-14"),
        new("Guanajuato", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Gto,
            "Arts. 6-11; modalidad ordinaria, beneficios y opción estatal RESICO aparte", "General", "2026-10-14"),
        new("Querétaro", StateTaxKind.Isn, 2026, 1, 1, StateTaxRuleStatus.Verified, .03m, Qro,
            "Arts. 70-73 y Ley UMA; deducción 8 UMA mensuales una vez por RFC/periodo", "General", "2026-10-14", StateTaxMoment.Paid, 27515.68m),
        new("Querétaro", StateTaxKind.Isn, 2026, 2, 12, StateTaxRuleStatus.Verified, .03m, Qro,
            "Arts. 70-73 y Ley UMA; deducción 8 UMA mensuales una vez por RFC/periodo", "General", "2026-10-14", StateTaxMoment.Paid, 28529.76m),
        new("Hidalgo", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Hgo,
            "Arts. 21-27; base erogada territorial revisada", "General", "2026-10-14"),
        new("Guerrero", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Gro,
            "Arts. 38-54; 3 adicionales independientes sobre ISN principal", "General", "2026-10-14")
            { AdditionalComponents = [new("Adicional art. 51", .15m, Gro), new("Adicional art. 53", .15m, Gro), new("Adicional art. 54", .15m, Gro)] },
        new("Jalisco", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Jal,
            "Arts. 39-44 y Ley de Ingresos 2026; mensual", "General", "2026-10-14"),
        new("Puebla", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Pue,
            "ISERTP arts. 11-17, Ley de Ingresos 2026; base revisada", "General", "2026-10-14"),
        new("Baja California", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .0425m, Bc,
            "Arts. 151-13 a 151-19; mensual o trimestral condicionado a plantilla/primer ejercicio", "General", "2026-10-14", StateTaxMoment.Paid, null, StateTaxFrequency.Variable),
        new("Nuevo León", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Nl,
            "Arts. 154-160; pago territorial, opción trimestral sólo con aviso", "General", "2026-10-14"),
        new("Chiapas", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Chis,
            "Arts. 229-238; PTU y asimilados sujetos a revisión; bimestral", "General", "2026-10-14", StateTaxMoment.Paid, null, StateTaxFrequency.Bimonthly)
            { AdditionalComponents = [new("Adicional", .06m, Chis)] },
        new("Sinaloa", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, null, Sin,
            "Arts. 17-22; tarifa progresiva mensual sobre base territorial agregada", "General", "2026-10-14"),
        new("Veracruz", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Ver,
            "Arts. 98-103; adicional educativo sobre impuesto principal", "General", "2026-10-14")
            { AdditionalComponents = [new("Adicional educativo", .15m, Ver)] },
        new("Chihuahua", StateTaxKind.Isn, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Chih2026,
            "Arts. 72-83 y transitorio 2026: 4% principal; cuotas municipales y beneficios por revisar", "General", "2026-10-14")
            { AdditionalComponents = [
                new("Universitario", .06m, Chih),
                new("Extraordinario 10% de ISN teórico 3%", .10m, Chih, .03m),
                new("Extraordinario 5% de ISN teórico 3%", .05m, Chih, .03m)] },
        new("Ciudad de México", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .035m, Cdmx,
            "Arts. 162-164; cobro de hospedaje confirmado", "Hotel/hostal/motel", "2026-10-14"),
        new("Ciudad de México", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .035m, Cdmx,
            "Arts. 162-164; cobro de hospedaje confirmado", "Campamento/paradero", "2026-10-14"),
        new("Ciudad de México", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .035m, Cdmx,
            "Arts. 162-164; cobro de hospedaje confirmado", "Tiempo compartido", "2026-10-14"),
        new("Ciudad de México", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, Cdmx,
            "Arts. 162-164; casa/departamento temporal", "Casa/departamento", "2026-10-14"),
        new("Quintana Roo", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, QrooIsh,
            "Arts. 4-17; cobro/base confirmados; no usar 60% automáticamente", "Hotel/hostal/motel", "2026-10-14"),
        new("Quintana Roo", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, QrooIsh,
            "Arts. 4-17; cobro/base confirmados", "Campamento/paradero", "2026-10-14"),
        new("Quintana Roo", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, QrooIsh,
            "Arts. 4-17; cobro/base confirmados", "Tiempo compartido", "2026-10-14"),
        new("Quintana Roo", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .06m, QrooIsh,
            "Art. 4 V y 8; casa/departamento/villa, sin tasa por plataforma", "Casa/departamento", "2026-10-14"),
        new("Quintana Roo", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .06m, QrooIsh,
            "Art. 4 V y 8; casa/departamento/villa, sin tasa por plataforma", "Villa", "2026-10-14"),
        new("Estado de México", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Mex,
            "Arts. 69A-E Bis; servicio cobrado/base confirmados", "Hotel/hostal/motel", "2026-10-14"),
        new("Estado de México", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Mex,
            "Arts. 69A-E Bis; servicio cobrado/base confirmados", "Casa/departamento", "2026-10-14"),
        new("Estado de México", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Mex,
            "Arts. 69A-E Bis; servicio cobrado/base confirmados", "Villa", "2026-10-14"),
        new("Estado de México", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Mex,
            "Arts. 69A-E Bis; servicio cobrado/base confirmados", "Campamento/paradero", "2026-10-14"),
        new("Estado de México", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Mex,
            "Arts. 69A-E Bis; servicio cobrado/base confirmados", "Tiempo compartido", "2026-10-14"),
        new("Guanajuato", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Gto,
            "Arts. 52-58 Bis; cobro de hospedaje y establecimiento confirmados", "Hotel/hostal/motel", "2026-10-14"),
        new("Guanajuato", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Gto,
            "Arts. 52-58 Bis; cobro de hospedaje y establecimiento confirmados", "Casa/departamento", "2026-10-14"),
        new("Guanajuato", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Gto,
            "Arts. 52-58 Bis; cobro de hospedaje y establecimiento confirmados", "Campamento/paradero", "2026-10-14"),
        new("Guanajuato", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Gto,
            "Arts. 52-58 Bis; cobro de hospedaje y establecimiento confirmados", "Tiempo compartido", "2026-10-14"),
        new("Querétaro", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .035m, Qro,
            "Arts. 43-49; modalidades I-III, cobro confirmado", "Hotel/hostal/motel", "2026-10-14"),
        new("Querétaro", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .035m, Qro,
            "Arts. 43-49; modalidades I-III, cobro confirmado", "Campamento/paradero", "2026-10-14"),
        new("Querétaro", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .035m, Qro,
            "Arts. 43-49; modalidades I-III, cobro confirmado", "Tiempo compartido", "2026-10-14"),
        new("Querétaro", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, Qro,
            "Arts. 43-49; inmueble temporal IV, cobro confirmado", "Casa/departamento", "2026-10-14"),
        new("Querétaro", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, Qro,
            "Arts. 43-49; inmueble temporal IV, cobro confirmado", "Villa", "2026-10-14"),
        new("Hidalgo", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .025m, Hgo,
            "Arts. 28-34; exigibilidad confirmada; retención al cobro aparte", "Hotel/hostal/motel", "2026-10-14", StateTaxMoment.Exigible),
        new("Hidalgo", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .025m, Hgo,
            "Arts. 28-34; exigibilidad confirmada; retención al cobro aparte", "Casa/departamento", "2026-10-14", StateTaxMoment.Exigible),
        new("Hidalgo", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .025m, Hgo,
            "Arts. 28-34; exigibilidad confirmada; retención al cobro aparte", "Tiempo compartido", "2026-10-14", StateTaxMoment.Exigible),
        new("Guerrero", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Gro,
            "Arts. 57-61; hotel ordinario, no sujeto cedular art. 77 confirmado", "Hotel/hostal/motel", "2026-10-14", StateTaxMoment.EarliestOfPaidExigibleIssued),
        new("Guerrero", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, Gro,
            "Arts. 57-61; alojamiento turístico eventual y art. 77 revisados", "Casa/departamento", "2026-10-14", StateTaxMoment.EarliestOfPaidExigibleIssued),
        new("Jalisco", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, Jal,
            "Arts. 47-52; cifra mensual auxiliar, declaración bimestral", "Hotel/hostal/motel", "2026-10-14", StateTaxMoment.Paid, null, StateTaxFrequency.Bimonthly),
        new("Jalisco", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, Jal,
            "Arts. 47-52; cifra mensual auxiliar, declaración bimestral", "Casa/departamento", "2026-10-14", StateTaxMoment.Paid, null, StateTaxFrequency.Bimonthly),
        new("Puebla", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Pue,
            "ISSH arts. 22-30; base de hospedaje cobrado revisada", "Hotel/hostal/motel", "2026-10-14"),
        new("Puebla", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Pue,
            "ISSH arts. 22-30; base de hospedaje cobrado revisada", "Casa/departamento", "2026-10-14"),
        new("Baja California", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, Bc2026,
            "Art. 6 Ingresos 2026 y Hacienda 127-132bis; exigibilidad revisada", "Hotel/hostal", "2026-10-14", StateTaxMoment.Exigible),
        new("Baja California", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .07m, Bc2026,
            "Art. 6 Ingresos 2026; motel", "Motel", "2026-10-14", StateTaxMoment.Exigible),
        new("Baja California", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, Bc2026,
            "Art. 6 Ingresos 2026; intermediación digital confirmada", "Intermediación digital", "2026-10-14", StateTaxMoment.Exigible),
        new("Nuevo León", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Nl,
            "Arts. 171-178; primero de pago, exigibilidad o comprobante", "Hotel/hostal/motel", "2026-10-14", StateTaxMoment.EarliestOfPaidExigibleIssued),
        new("Nuevo León", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Nl,
            "Arts. 171-178; primero de pago, exigibilidad o comprobante", "Casa/departamento", "2026-10-14", StateTaxMoment.EarliestOfPaidExigibleIssued),
        new("Chiapas", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .02m, Chis,
            "Arts. 239-242; hospedaje liquidado; bimestral", "Hotel/hostal", "2026-10-14", StateTaxMoment.Paid, null, StateTaxFrequency.Bimonthly)
            { AdditionalComponents = [new("Adicional", .06m, Chis)] },
        new("Chiapas", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .05m, Chis,
            "Arts. 239-242; motel; bimestral", "Motel", "2026-10-14", StateTaxMoment.Paid, null, StateTaxFrequency.Bimonthly)
            { AdditionalComponents = [new("Adicional", .06m, Chis)] },
        new("Sinaloa", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .03m, Sin,
            "Arts. 25-29; primero de pago, exigibilidad o comprobante", "Hotel/hostal/motel", "2026-10-14", StateTaxMoment.EarliestOfPaidExigibleIssued),
        new("Veracruz", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .02m, Ver,
            "Arts. 106-112; coincidencia de cobro y exigibilidad requiere comprobación", "Hotel/hostal/motel", "2026-10-14")
            { AdditionalComponents = [new("Adicional educativo", .15m, Ver)] },
        new("Veracruz", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .02m, Ver,
            "Arts. 106-112; coincidencia de cobro y exigibilidad requiere comprobación", "Casa/departamento", "2026-10-14")
            { AdditionalComponents = [new("Adicional educativo", .15m, Ver)] },
        new("Chihuahua", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Chih,
            "Arts. 40-51: causa al servicio, retención al cobro; plataforma con constancia", "Hotel/hostal/motel", "2026-10-14", StateTaxMoment.Service)
            { AdditionalComponents = [new("Universitario", .06m, Chih)] },
        new("Chihuahua", StateTaxKind.Ish, 2026, 1, 12, StateTaxRuleStatus.Verified, .04m, Chih,
            "Arts. 40-51: causa al servicio, retención al cobro; plataforma con constancia", "Casa/departamento", "2026-10-14", StateTaxMoment.Service)
            { AdditionalComponents = [new("Universitario", .06m, Chih)] }
    ];

    /// <summary>Reglas verificadas disponibles.</summary>
    public static IReadOnlyList<StateTaxRule> VerifiedRules => Verified;
}
