/*
 * Builds a read-only comparison of several saved rental-income captures for one taxpayer, year and
 * cut-off month, and exports it as a text report. Read normalizes and checks the chosen paths,
 * opens each file, fingerprints it with SHA-256 and loads the capture. It rejects any capture for
 * another identity or year, or for a later month. The resulting snapshot keeps each source's path,
 * hash and length. ExportNewAsync later reopens the same files through Revalidate, refuses to
 * write if any length or hash differs, and keeps them open while Describe's text is saved.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

public static class RentalAnnualReviewService
{
    public const string Version = "RENTAL_SELECTED_PERIOD_REVIEW_1";
    /// <summary>
    /// Upper bound on selected captures, checked both in Read and in Revalidate; Read's error text
    /// repeats the same 24.
    /// </summary>
    public const int MaxFiles = 24;

    public static Task<RentalAnnualReviewSnapshot> ReadAsync(TaxpayerProfile profile, IReadOnlyList<string> paths, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // The list is copied before the background work starts, so later changes to the caller's
        // list can't alter what is read. If the token is already cancelled, Task.Run returns a
        // cancelled task without calling Read.
        string[] requested = paths.ToArray();
        return Task.Run(() => Read(profile, requested, token), token);
    }

    internal static RentalAnnualReviewSnapshot Read(TaxpayerProfile profile, IReadOnlyList<string> paths, CancellationToken token)
    {
        RentalTaxpayerIdentity.FromProfile(profile);
        token.ThrowIfCancellationRequested();
        if (paths.Count is < 1 or > MaxFiles) throw new ArgumentException("Elige entre 1 y 24 capturas .cfrenta, sin búsqueda automática de carpetas.");
        // Each path goes through SourcePath first, so extension and ancestor checks fail before
        // any file is opened.
        string[] full = paths.Select(SourcePath).ToArray();
        // Duplicates are found after normalization and without regard to case, so two paths that
        // resolve to the same full path, or differ only in letter case, are rejected.
        if (full.Distinct(StringComparer.OrdinalIgnoreCase).Count() != full.Length) throw new ArgumentException("Seleccionaste la misma ruta más de una vez.");
        List<RentalPeriodSource> sources = [];
        // Every opened stream is kept until the snapshot is built. FileShare.Read lets other
        // readers in but blocks writers, so the bytes hashed and the capture loaded by path stay
        // the same through the loop. The finally block releases all of them whether reading
        // succeeds or throws.
        List<FileStream> opened = [];
        try
        {
            foreach (string path in full)
            {
                token.ThrowIfCancellationRequested();
                FileStream source = OpenSource(path);
                opened.Add(source);
                // HashData reads the fresh stream from its start to its end, and ToHexString
                // yields uppercase hex, the form Revalidate compares against.
                string sha = Convert.ToHexString(SHA256.HashData(source));
                SavedRentalWorkingPaper capture = new EncryptedRentalWorkingPaperStore().Load(path);
                if (capture.Identity is null) throw new ArgumentException("Una captura antigua no tiene identidad. Revísala y guarda una copia v2 antes de compararla; no se le asigna RFC automáticamente.");
                // RFC, kind and year must match exactly, while the month may be earlier or equal.
                // For example, with a cut-off of 6 a month-7 capture is rejected and months 1 to 6
                // pass.
                if (capture.Identity.Rfc != profile.Rfc || capture.Identity.Kind != profile.Kind || capture.Year != profile.Year || capture.Month > profile.Month)
                    throw new ArgumentException("Todas las capturas deben corresponder al RFC/ejercicio elegidos y a meses no posteriores al corte. No se mezclaron datos.");
                sources.Add(new(path, sha, source.Length, capture));
            }
            token.ThrowIfCancellationRequested();
            return new RentalAnnualReviewSnapshot(profile, sources);
        }
        finally { foreach (FileStream source in opened) source.Dispose(); }
    }

    private static string SourcePath(string path)
    {
        string full = AccountingSourceInspector.LocalPath(path);
        if (!full.EndsWith(".cfrenta", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Selecciona capturas .cfrenta locales.");
        AccountingSourceInspector.RequirePlainAncestors(full);
        return full;
    }

    private static FileStream OpenSource(string path)
    {
        // Opened read-only with FileShare.Read, so no other process can open the file for writing
        // while this handle lives.
        FileStream source = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        long length = source.Length;
        // Accepts 5 to 65,536 bytes inclusive. The stream is disposed before throwing, so a
        // rejected file does not stay locked.
        if (length < 5 || length > 65_536) { source.Dispose(); throw new InvalidDataException("Tamaño de captura incompatible."); }
        return source;
    }

    /// <summary>
    /// Reopens each source recorded in a snapshot and checks that its length and SHA-256 are
    /// unchanged. On success the caller owns the returned open streams and must dispose them. On
    /// any failure, including cancellation, every stream opened so far is closed and the exception
    /// is rethrown.
    /// </summary>
    private static List<FileStream> Revalidate(RentalAnnualReviewSnapshot snapshot, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        RentalTaxpayerIdentity.FromProfile(snapshot.Profile);
        if (snapshot.Sources.Count is < 1 or > MaxFiles) throw new ArgumentException("Selección incompatible.");
        List<FileStream> opened = [];
        try
        {
            foreach (RentalPeriodSource expected in snapshot.Sources)
            {
                token.ThrowIfCancellationRequested();
                // The stored path goes through SourcePath again, so a file whose folder chain no
                // longer passes the ancestor check is refused even if its bytes match.
                FileStream source = OpenSource(SourcePath(expected.Path));
                opened.Add(source);
                // The length test runs first and short-circuits, so a resized file is rejected
                // without being hashed.
                if (source.Length != expected.Length || Convert.ToHexString(SHA256.HashData(source)) != expected.Sha256)
                    throw new IOException("Una captura cambió desde la revisión. Selecciona y compara nuevamente; no se exportó un informe obsoleto.");
            }
            token.ThrowIfCancellationRequested();
            return opened;
        }
        catch { foreach (FileStream source in opened) source.Dispose(); throw; }
    }

    public static Task ExportNewAsync(RentalAnnualReviewSnapshot snapshot, string destination, CancellationToken token) => Task.Run(() =>
    {
        // The streams stay open until the report is written, so no source can be rewritten between
        // the check and the save.
        List<FileStream> opened = Revalidate(snapshot, token);
        try
        {
            token.ThrowIfCancellationRequested();
            // The export time is appended after Describe's text and is separate from the
            // snapshot's ObservedUtc.
            string text = Describe(snapshot) + "\nFuentes revalidadas antes de exportar (UTC): " + DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture) + "\n";
            RentalIsrCalculatorWindow.SaveReportNew(destination, text);
        }
        finally { foreach (FileStream source in opened) source.Dispose(); }
    }, token);

    public static string Describe(RentalAnnualReviewSnapshot snapshot)
    {
        // Formats months as two-digit invariant numbers joined by commas; for example, 3 and 11
        // give "03, 11".
        static string Months(IEnumerable<int> values) => string.Join(", ", values.Select(x => x.ToString("00", System.Globalization.CultureInfo.InvariantCulture)));
        ArgumentNullException.ThrowIfNull(snapshot);
        StringBuilder text = new("REVISIÓN ENTRE CAPTURAS DE ARRENDAMIENTO — NO ES CONTROL ANUAL COMPLETO\n");
        text.AppendLine($"RFC: {snapshot.Profile.Rfc} · ejercicio {snapshot.Profile.Year} · corte {snapshot.Profile.Month:00} · MXN.");
        text.AppendLine("Archivo SIN CIFRAR: contiene RFC, rutas e importes. Comparación local de archivos elegidos, no consulta SAT.");
        text.AppendLine("Observada UTC: " + snapshot.ObservedUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        text.AppendLine("Capturas elegidas: " + snapshot.Sources.Count.ToString() + ". No se suman importes, no se elige la más reciente ni se corrigen deducciones.");
        text.AppendLine("1. MÉTODO Y COBERTURA DE LA SELECCIÓN");
        text.AppendLine(snapshot.MethodsDiffer ? "ALERTA: hay métodos de deducción distintos entre las capturas. Revisar elección, borradores/correcciones y alcance; no supone que se presentaron ni determina cuál es correcto." : "No se detectan métodos distintos en las capturas elegidas; NO verifica elección oportuna, todos los inmuebles ni declaraciones presentadas.");
        text.AppendLine(snapshot.AmbiguousMonths.Count == 0 ? "Una captura por mes representado. Esto no acredita integridad del periodo." : "Meses con varias capturas (ambiguos): " + Months(snapshot.AmbiguousMonths) + ". No se suman ni se resuelven por fecha/nombre.");
        text.AppendLine(snapshot.MissingMonths.Count == 0 ? "Hay archivos de todos los meses hasta el corte, pero la selección NO acredita cobertura fiscal ni todos los inmuebles." : "Meses sin captura seleccionada: " + Months(snapshot.MissingMonths) + ". Ausencia no significa cero ni incumplimiento.");
        text.AppendLine("2. PREDIAL: INDICIOS, NO DEDUCCIÓN VALIDADA");
        // Only 35% captures with a positive predial are grouped by amount, and a group is reported
        // only when that amount appears in at least two different months. So 1200.00 in months 2
        // and 5 is listed, while two month-2 captures that both show 1200.00 are not. The Predial!
        // dereference is covered by the > 0 pattern, which fails for null.
        IGrouping<decimal, RentalPeriodSource>[] duplicates = snapshot.Sources.Where(x => x.Capture.Method == RentalDeductionMethod.Optional35Percent && x.Capture.Predial is > 0).GroupBy(x => x.Capture.Predial!.Value).Where(g => g.Select(x => x.Capture.Month).Distinct().Count() > 1).OrderBy(g => g.Key).ToArray();
        foreach (IGrouping<decimal, RentalPeriodSource> duplicate in duplicates)
            text.AppendLine("Predial " + duplicate.Key.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " repetido en meses " + Months(duplicate.Select(x => x.Capture.Month).Distinct().Order()) + ": revisar recibos y aplicación. Importe igual NO prueba duplicidad.");
        if (duplicates.Length == 0) text.AppendLine("Sin importes positivos iguales de predial entre meses de la opción 35%. Esto NO descarta duplicaciones ni prueba procedencia.");
        if (snapshot.Sources.Any(x => x.Capture.Method == RentalDeductionMethod.ReviewedActual)) text.AppendLine("En deducciones revisadas, el predial no está desglosado en la captura; no se interpreta como cero ni se compara su aplicación.");
        text.AppendLine("No se dispone de recibos, pagos/inmuebles vinculados ni saldo aplicado. No se calcula prorrateo, disponible, exceso o arrastre; requiere control documental separado.");
        text.AppendLine("3. TRAZAS DE LAS CAPTURAS");
        foreach (RentalPeriodSource item in snapshot.Sources)
        {
            SavedRentalWorkingPaper cap = item.Capture;
            text.AppendLine($"Mes {cap.Month:00} · {(cap.Method == RentalDeductionMethod.Optional35Percent ? "35% más predial" : "Deducciones revisadas")} · formato {cap.FormatVersion} · guardada UTC {cap.SavedUtc:O}");
            text.AppendLine(cap.Method == RentalDeductionMethod.Optional35Percent ? "Predial capturado (MXN, no aplicación acreditada): " + cap.Predial!.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : "Predial no desglosado: incluido sólo si procedía en el total revisado; no se presume cero.");
            text.AppendLine("Ruta: " + item.Path);
            text.AppendLine($"SHA-256 (archivo cifrado): {item.Sha256} · bytes: {item.Length}");
            text.AppendLine($"Referencias: {cap.WorkingPaperVersion} / {cap.TaxRuleVersion} / {cap.TariffSourceSha256}");
            if (cap.PredialLink is { } link) text.AppendLine($"Vínculo v3 al plan {link.BookId:D}: {link.PlanPath} · SHA-256 {link.PlanSha256}. Este comparador NO revalida plan/PDF ni demuestra deducción; usa el papel vinculado para recalcular.");
            // Each capture's rule references are checked against fixed expected values. The first
            // two use exact ordinal comparison and the tariff hash ignores case; any mismatch adds
            // one alert line.
            if (cap.WorkingPaperVersion != "PF-ARRENDAMIENTO-PAPEL-2026-v1" ||
                cap.TaxRuleVersion != "PF-ARRENDAMIENTO-ISR-MENSUAL-2026-ASISTIDO-v1" ||
                !string.Equals(cap.TariffSourceSha256, "69ebaf8a78a3bde5d631ad2a994e81ec6d07e2d4e39085c8c948d138f782c1f4", StringComparison.OrdinalIgnoreCase))
                text.AppendLine("ALERTA: referencia de reglas/tarifa distinta de esta versión; revisar antes de reutilizar cifras.");
        }
        text.AppendLine("4. LÍMITES");
        text.AppendLine("No registra ni cambia opción ante SAT, no verifica presentación de la primera provisional, ni asume que una captura guardada fue aplicada. No decide procedencia fiscal.");
        text.AppendLine("No transfiere resultados al cálculo ni se incorpora a .cfrenta/.cff/.cfb. Al cerrar se pierde la selección; TXT es copia no reimportable. Cambios externos no se vigilan continuamente; al exportar se revalidan las huellas.");
        text.AppendLine("Versión: RENTAL_SELECTED_PERIOD_REVIEW_1");
        text.AppendLine("Fuentes de la advertencia: RLISR 196 https://wwwmat.sat.gob.mx/articulo/73439/articulo-196 ; RLISR 197 https://wwwmatnp.sat.gob.mx/articulo/61413/articulo-197 ; LISR 115 https://wwwmat.sat.gob.mx/articulo/07893/articulo-115");
        return text.ToString();
    }
}
