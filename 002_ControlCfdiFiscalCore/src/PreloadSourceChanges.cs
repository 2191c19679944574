/*
 * Takes minimal inventories of the documents behind a reviewed capture and compares two of them
 * from the same session. Capture turns a dossier's CFDI documents and optional retention documents
 * into stamps. Compare groups each snapshot's stamps by kind and UUID and classifies each group as
 * added, removed or changed by its set of hashes. Describe turns the result into a readable
 * Spanish report, so a reference snapshot must be captured before a later one can be compared
 * against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ControlCfdiFiscal.Core.PreloadProfiles;

namespace ControlCfdiFiscal.Core;

/// <summary>
/// Identificador y huellas mínimas de un documento retenido por la captura.
/// No contiene importes ni fechas del documento.
/// </summary>
public sealed record PreloadSourceStamp(string Kind, string Uuid, string Sha256, string FileName);

/// <summary>
/// Inventario mínimo de los documentos que respaldaban una captura revisada.
/// Solo UUID, huella SHA-256 y nombre de archivo; no guarda importes ni rutas.
/// </summary>
public sealed record PreloadSourceSnapshot(
    string Rfc,
    int Year,
    IReadOnlyList<PreloadSourceStamp> Documents)
{
    /// <summary>
    /// CFDI stamps come first, then retention stamps. A null retention sequence is treated as
    /// empty, so a dossier-only snapshot is still valid.
    /// </summary>
    public static PreloadSourceSnapshot Capture(
        Dossier dossier,
        IEnumerable<PreloadRetention>? retentions = null)
        => new(
            dossier.Profile.Rfc,
            dossier.Profile.Year,
            dossier.Documents
                .Select(d => new PreloadSourceStamp("CFDI", d.Document.Uuid, d.Sha256, d.FileName))
                .Concat((retentions ?? Array.Empty<PreloadRetention>()).Select(r =>
                    new PreloadSourceStamp("Retenciones", r.Document.Uuid, r.Document.Sha256, r.Document.FileName)))
                .ToArray());
}

/// <summary>
/// Diferencia local entre dos lecturas de esta sesión. No consulta al SAT.
/// </summary>
public sealed record PreloadSourceDifference(
    string Change,
    string Kind,
    string Uuid,
    string BeforeHashes,
    string AfterHashes,
    string BeforeFiles,
    string AfterFiles);

/// <summary>
/// Comparación de fuentes retenidas entre la lectura de referencia y la actual.
/// Es un insumo revisable; no prueba cobertura completa ni estado ante el SAT.
/// </summary>
public sealed record PreloadSourceChanges(
    bool Compared,
    string Reason,
    IReadOnlyList<PreloadSourceDifference> Differences)
{
    /// <summary>
    /// Returns Compared false with no differences when there is no reference snapshot, or when the
    /// RFC or year differs under exact string and number equality.
    /// </summary>
    public static PreloadSourceChanges Compare(PreloadSourceSnapshot? before, PreloadSourceSnapshot after)
    {
        // Keys join the kind and the uppercased UUID, so "abc" and "ABC" merge into one group.
        // Repeated stamps share a group, and a CFDI and a retention with the same UUID stay
        // separate.
        static Dictionary<string, PreloadSourceStamp[]> Groups(PreloadSourceSnapshot value)
            => value.Documents.GroupBy(j => j.Kind + ":" + j.Uuid.ToUpperInvariant(), StringComparer.Ordinal)
                .ToDictionary(k => k.Key, l => l.ToArray(), StringComparer.Ordinal);
        // Uppercasing, removing duplicates and sorting make the comparison ignore hash case, order
        // and repetition. For example, {"aa"} and {"AA","AA"} both give "AA".
        static string Hashes(IEnumerable<PreloadSourceStamp> values)
            => string.Join("; ", values.Select(v => v.Sha256.ToUpperInvariant()).Distinct().Order(StringComparer.Ordinal));
        static string Files(IEnumerable<PreloadSourceStamp> values)
            => string.Join("; ", values.Select(v => v.FileName).Distinct().Order(StringComparer.Ordinal));

        if (before is null)
            return new PreloadSourceChanges(false,
                "Primera lectura de esta sesión: no existe un inventario anterior para comparar.",
                Array.Empty<PreloadSourceDifference>());
        if (before.Rfc != after.Rfc || before.Year != after.Year)
            return new PreloadSourceChanges(false,
                "RFC o ejercicio diferente: no se compararon universos de contribuyentes distintos.",
                Array.Empty<PreloadSourceDifference>());

        var previous = Groups(before);
        var current = Groups(after);
        var diff = new List<PreloadSourceDifference>();
        // The union covers keys present in only one snapshot. Ordinal ordering makes the output
        // deterministic and puts "CFDI:" keys before "Retenciones:" keys.
        foreach (var key in previous.Keys.Union(current.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            var oldValues = previous.GetValueOrDefault(key) ?? Array.Empty<PreloadSourceStamp>();
            var newValues = current.GetValueOrDefault(key) ?? Array.Empty<PreloadSourceStamp>();
            // Only hashes decide "Contenido cambiado", so a renamed file with the same hash yields
            // an empty change and is skipped. For example, before {"aa"} and after {"AA","bb"}
            // give "AA" versus "AA; BB", which is a change.
            var change = oldValues.Length == 0 ? "Agregado"
                : newValues.Length == 0 ? "Retirado de la lectura"
                : Hashes(oldValues) != Hashes(newValues) ? "Contenido cambiado"
                : "";
            if (change.Length > 0)
            {
                // A key from the union is non-empty on at least one side, so newValues[0] exists
                // whenever oldValues is empty. The UUID keeps the casing of that first stamp.
                var first = oldValues.FirstOrDefault() ?? newValues[0];
                diff.Add(new PreloadSourceDifference(change, first.Kind, first.Uuid,
                    Hashes(oldValues), Hashes(newValues), Files(oldValues), Files(newValues)));
            }
        }

        return new PreloadSourceChanges(true,
            "Comparación de UUID y huellas de los documentos retenidos en las dos lecturas de esta sesión.",
            diff.AsReadOnly());
    }

    public string Describe()
    {
        var text = "Cambios de fuentes — última comparación local\n" + Reason;
        if (!Compared)
            return text + " Las capturas antiguas que solo guardan una huella no permiten reconstruir sus documentos anteriores; no se inventa una diferencia.";
        // These counts match the literal change strings set in Compare, so renaming a label there
        // requires the same edit here.
        text += $"\nAgregados: {Differences.Count(d => d.Change == "Agregado")}; retirados de la lectura: {Differences.Count(d => d.Change == "Retirado de la lectura")}; contenido cambiado: {Differences.Count(d => d.Change == "Contenido cambiado")}.";
        text += Differences.Count == 0 ? " No se observaron diferencias de contenido; una decisión de fuente, captura o contexto también puede exigir otra revisión."
            : "\n" + string.Join("\n", Differences.Select(d =>
                $"{d.Change} | {d.Kind} | UUID {d.Uuid}\nArchivo anterior: {d.BeforeFiles}\nArchivo actual: {d.AfterFiles}\nSHA256 anterior: {d.BeforeHashes}\nSHA256 actual: {d.AfterHashes}"));
        // Appended in every compared case, whether or not differences were found.
        return text + "\nRetirado significa fuera de esta lectura, no borrado por el programa. Ver documentos abre el detalle existente de las fuentes actuales; usa el UUID indicado. Este comparativo no acredita cobertura ni estado SAT.";
    }
}
