/*
 * Carries the stored state and counts of one SAT download inventory, plus the cause and options of
 * a decision about it.
 */
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

internal sealed record SatInventoryScope(
    string CriteriaHash,
    SatDownloadDirection Direction,
    SatDownloadContent Content,
    SatRequestedDocumentState Filter,
    DateTime From,
    DateTime Through,
    string State,
    int Packages,
    int Saved,
    int Ready,
    int Uncertain,
    DateTimeOffset? VerificationUtc,
    string? Folio = null,
    string? ResponseCode = null)
{
    /// <summary>
    /// True only for these two exact state strings; the comparison is ordinal, so any other casing
    /// or accents give false.
    /// </summary>
    internal bool Complete => State is "Sin información" or "Paquetes completos";
}

internal sealed record SatInventoryDecision(
    string Cause,
    bool CanContinue,
    bool CanPrepareFolio = false);
