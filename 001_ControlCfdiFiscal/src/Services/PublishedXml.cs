namespace ControlCfdiFiscal.Services;

/// <summary>XML publicado: folio fiscal, huella, estado y, si se conocen, ruta y huella de origen.</summary>
internal sealed record PublishedXml(string Uuid, string Hash, string Status)
{
    /// <summary>
    /// Null when the origin path or source hash is not known.
    /// </summary>
    public string? Path { get; init; }
    public string? SourceHash { get; init; }
}
