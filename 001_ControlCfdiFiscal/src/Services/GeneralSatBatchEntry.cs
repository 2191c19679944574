namespace ControlCfdiFiscal.Services;

// Instantánea de un RFC del lote: lleva las rutas de la FIEL, por lo que su
// texto nunca muestra el contenido de sus propiedades.
internal sealed record GeneralSatBatchEntry(
    string Rfc, string JobId, string CertificatePath, string KeyPath)
{
    /// <summary>How this RFC resumes in the current run; kept for diagnostics, never saved.</summary>
    internal string? Resume { get; init; }
    /// <summary>
    /// Replaces the record's generated text, which would print the ID, job and both certificate
    /// paths.
    /// </summary>
    public override string ToString() => "RFC del lote (datos omitidos)";
}
