/*
 * Describes which fiscal preload profile applies to a taxpayer and checks that the two match,
 * together with immutable records for capture audit events, month adjustments, voids that cancel
 * an adjustment by Id, and monthly VAT allocations. Each profile maps to a key, a regime code, a
 * taxpayer kind and a display label.
 */
using System;

namespace ControlCfdiFiscal.Core.PreloadProfiles;

/// <summary>
/// Contexto fiscal mínimo para evaluar una precarga.
/// </summary>
public sealed record PreloadContext(TaxpayerProfile Taxpayer, PreloadProfile Profile)
{
    /// <summary>
    /// Every profile not named in the switch falls to "PF606". For example, ResicoPm yields
    /// "RESICO-PM".
    /// </summary>
    public string Key => Profile switch
    {
        PreloadProfile.Pm601 => "PM601",
        PreloadProfile.ResicoPf => "RESICO-PF",
        PreloadProfile.ResicoPm => "RESICO-PM",
        PreloadProfile.Pf612 => "PF612",
        PreloadProfile.Platform625 => "PF625",
        _ => "PF606"
    };

    /// <summary>
    /// Both RESICO profiles share regime "626". Any other unlisted profile yields "606", matching
    /// the PF606 default in Key.
    /// </summary>
    public string Regime => Profile switch
    {
        PreloadProfile.Pm601 => "601",
        PreloadProfile.ResicoPf or PreloadProfile.ResicoPm => "626",
        PreloadProfile.Pf612 => "612",
        PreloadProfile.Platform625 => "625",
        _ => "606"
    };

    /// <summary>
    /// Only Pm601 and ResicoPm count as legal entities. Validate compares this result against
    /// Taxpayer.Kind.
    /// </summary>
    public static TaxpayerKind Kind(PreloadProfile profile) =>
        profile is PreloadProfile.Pm601 or PreloadProfile.ResicoPm
            ? TaxpayerKind.PersonaMoral
            : TaxpayerKind.PersonaFisica;

    /// <summary>
    /// Unlisted profiles get the leasing label, matching the PF606 and 606 defaults.
    /// </summary>
    public static string Label(PreloadProfile p) => p switch
    {
        PreloadProfile.Pm601 => "PM · Régimen general 601",
        PreloadProfile.ResicoPf => "RESICO · Persona física",
        PreloadProfile.ResicoPm => "RESICO · Persona moral",
        PreloadProfile.Pf612 => "PF · Actividad empresarial/profesional",
        PreloadProfile.Platform625 => "PF · Plataformas tecnológicas",
        _ => "PF · Arrendamiento"
    };

    public void Validate()
    {
        // The checks short-circuit, so Taxpayer is null-checked before its members are read. The
        // year must be exactly 2025 or 2026. The message is the taxpayer's own error when it has
        // one, else the generic text.
        if (!Enum.IsDefined(Profile) || Taxpayer is null || Taxpayer.Validate() is not null ||
            Taxpayer.Kind != Kind(Profile) || Taxpayer.Year is not (2025 or 2026))
            throw new ArgumentException(Taxpayer?.Validate() ??
                "RFC, tipo, perfil y ejercicio 2025/2026 deben corresponder.");
    }
}

/// <summary>Evento de auditoría local de captura masiva.</summary>
public sealed record PreloadCaptureEvent(
    string Period, string Field, string Value, string Origin,
    string Support, DateTimeOffset At);

/// <summary>Ajuste posterior declarado con motivo y soporte.</summary>
public sealed record PreloadAdjustment(
    Guid Id, int Month, string Concept, decimal Amount,
    string Reason, string Support, DateTimeOffset At);

/// <summary>Nota correctiva que anula un ajuste por Id.</summary>
public sealed record PreloadAdjustmentVoid(
    Guid Id, string Reason, DateTimeOffset At);

/// <summary>Cantidad de IVA trasladado asignada a un mes explícito.</summary>
public sealed record PreloadVatAllocation(int Month, decimal Amount);
