using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ControlCfdiFiscal.Core;

/// <summary>Vista previa local y no autorizada de un identificador obtenido de un certificado CSD.</summary>
public sealed class CertificateRfcPreview
{
    public CertificateRfcShape Shape { get; }
    public string? SimpleRfc { get; }
    public IReadOnlyList<string> CompoundCandidates { get; }
    /// <summary>
    /// Simple returns the single value and Compound returns the first candidate, which is the
    /// 12-character RFC. Every other shape returns null.
    /// </summary>
    public string? DownloadRfc => Shape is CertificateRfcShape.Simple ? SimpleRfc : Shape is CertificateRfcShape.Compound ? CompoundCandidates[0] : null;
    /// <summary>
    /// Returns the second candidate, the 13-character RFC, only for the Compound shape.
    /// </summary>
    public string? RepresentativeRfc => Shape is CertificateRfcShape.Compound ? CompoundCandidates[1] : null;
    internal CertificateRfcPreview(CertificateRfcShape shape, string? simple = null, params string[] candidates)
    {
        // The candidates are copied before wrapping, so later writes to the caller's array do not
        // show through.
        Shape = shape; SimpleRfc = simple; CompoundCandidates = Array.AsReadOnly(candidates.ToArray());
    }
    /// <summary>
    /// Returns fixed text that contains none of the RFC values.
    /// </summary>
    public override string ToString() => "Lectura local de RFC del certificado (identificadores omitidos; identidad no autorizada)";
}

/// <summary>Matriz conservadora sobre el valor serialnumber propio del titular. Nunca infiere PAC o emisor.</summary>
public static class CertificateRfcIdentity
{
    /// <summary>
    /// Accepts 3 or 4 letters (Ñ and &amp; included), then six digits, then three letters or
    /// digits, which gives 12 or 13 characters. \A and \z anchor the pattern to the whole string.
    /// </summary>
    private static bool IsRfc(string? value) => value is { Length: 12 or 13 } &&
        System.Text.RegularExpressions.Regex.IsMatch(value, @"\A[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}\z",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>Comprueba un certificado DER completo; ambigüedad o estructura no soportada nunca son coincidencia.</summary>
    public static CertificateRfcMatch CompareCertificate(ReadOnlySpan<byte> der, string expectedRfc)
    {
        if (!IsRfc(expectedRfc)) throw new ArgumentException("RFC esperado con estructura no admitida.", nameof(expectedRfc));
        return Compare(InspectCertificate(der), expectedRfc);
    }
    /// <summary>Compatibilidad para descargas simples: una clave compuesta compara siempre contra el RFC de 12 posiciones.</summary>
    public static bool MatchesDownloadRfc(ReadOnlySpan<byte> der, string expectedRfc)
    {
        if (!IsRfc(expectedRfc)) throw new ArgumentException("RFC esperado con estructura no admitida.", nameof(expectedRfc));
        // A compound key is compared against its first candidate. Other non-simple shapes yield
        // null, which never equals the already validated expected RFC.
        return InspectCertificate(der).DownloadRfc == expectedRfc;
    }
    public static CertificateRfcPreview InspectCertificate(ReadOnlySpan<byte> der)
    {
        if (der.Length is 0 or > 32_768) return new(CertificateRfcShape.Unsupported);
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(der);
            // The certificate is re-encoded and compared with the input, so trailing or re-encoded
            // bytes give Unsupported.
            return der.SequenceEqual(certificate.RawData) ? InspectSubject(certificate.SubjectName.RawData) : new(CertificateRfcShape.Unsupported);
        }
        catch (CryptographicException) { return new(CertificateRfcShape.Unsupported); }
    }
    public static CertificateRfcMatch CompareSubject(ReadOnlySpan<byte> subjectDer, string expectedRfc)
    {
        if (!IsRfc(expectedRfc)) throw new ArgumentException("RFC esperado con estructura no admitida.", nameof(expectedRfc));
        return Compare(InspectSubject(subjectDer), expectedRfc);
    }
    /// <summary>
    /// Compound never produces Coincide here; it always asks for further validation. Unsupported
    /// and any unlisted shape map to NoCompatible.
    /// </summary>
    private static CertificateRfcMatch Compare(CertificateRfcPreview preview, string expectedRfc) => preview.Shape switch
    {
        CertificateRfcShape.Simple => preview.SimpleRfc == expectedRfc ? CertificateRfcMatch.Coincide : CertificateRfcMatch.Distinto,
        CertificateRfcShape.Compound => CertificateRfcMatch.CompuestoRequiereValidacion,
        CertificateRfcShape.Absent => CertificateRfcMatch.Ausente,
        CertificateRfcShape.Ambiguous => CertificateRfcMatch.Ambiguo,
        _ => CertificateRfcMatch.NoCompatible
    };
    public static CertificateRfcPreview InspectSubject(ReadOnlySpan<byte> subjectDer)
    {
        if (subjectDer.Length is 0 or > 8_192) return new(CertificateRfcShape.Unsupported);
        try
        {
            // The span is copied because AsnReader needs memory it can hold onto.
            var reader = new AsnReader(subjectDer.ToArray(), AsnEncodingRules.DER);
            var subject = reader.ReadSequence();
            // Bytes after the Name sequence throw AsnContentException, which is caught and
            // returned as Unsupported.
            reader.ThrowIfNotEmpty();
            string? value = null;
            int found = 0, attributes = 0;
            while (subject.HasData)
            {
                var set = subject.ReadSetOf();
                if (!set.HasData) return new(CertificateRfcShape.Unsupported);
                while (set.HasData)
                {
                    // Caps the attributes counted across all RDN sets at 64.
                    if (++attributes > 64) return new(CertificateRfcShape.Unsupported);
                    var attribute = set.ReadSequence();
                    if (attribute.ReadObjectIdentifier() == "2.5.4.45")
                    {
                        found++;
                        var tag = attribute.PeekTag();
                        // Only UTF8String and PrintableString values are read. Any other string
                        // type still counts as found but leaves value null, which later fails
                        // IsRfc and yields Unsupported.
                        if (tag.HasSameClassAndValue(new(UniversalTagNumber.UTF8String))) value = attribute.ReadCharacterString(UniversalTagNumber.UTF8String);
                        else if (tag.HasSameClassAndValue(new(UniversalTagNumber.PrintableString))) value = attribute.ReadCharacterString(UniversalTagNumber.PrintableString);
                        else { attribute.ReadEncodedValue(); value = null; }
                    }
                    else attribute.ReadEncodedValue();
                    // Content left after the attribute's value makes the structure invalid.
                    attribute.ThrowIfNotEmpty();
                }
            }
            // Two serialNumber attributes give Ambiguous, even when their values are equal.
            if (found > 1) return new(CertificateRfcShape.Ambiguous);
            if (found == 0) return new(CertificateRfcShape.Absent);
            // For example, "AAA010101AA1 / BBBB010101BB2" is 12 + 3 + 13 = 28 characters with " /
            // " at positions 12 to 14. Both halves must pass IsRfc.
            if (value is { Length: 28 } && value[12..15] == " / " && IsRfc(value[..12]) && IsRfc(value[15..])) return new(CertificateRfcShape.Compound, null, value[..12], value[15..]);
            return IsRfc(value) ? new(CertificateRfcShape.Simple, value) : new(CertificateRfcShape.Unsupported);
        }
        catch (AsnContentException) { return new(CertificateRfcShape.Unsupported); }
    }
}
