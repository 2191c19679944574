/*
 * Manages an optional office branding profile (name, RFC, phone, email and an opt-in flag) and its
 * PNG logo, both stored under Folder. Register hands ForReports to OfficeReportBrand.Provider.
 * From then on, report code gets either a branding record or null: null during a QA session,
 * without a paid license, with a missing or invalid profile, when the flag is off, or when there
 * is nothing to show. Save validates and normalizes the input, writes the logo and then the JSON
 * through a temp file, and calls OfficeReportBrand.Invalidate. Clear does the same for removal.
 * NormalizeLogo turns an uploaded PNG or JPG into a bounded PNG, and TryPngSize reads its size
 * from the header.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using ControlCfdiFiscal.Core;

namespace ControlCfdiFiscal.Services;

/// <summary>Datos de marca que el despacho adjunta a sus propios reportes.</summary>
/// <param name="Name">Nombre comercial del despacho (120 caracteres máximo).</param>
/// <param name="Rfc">RFC en mayúsculas: 12 (persona moral) o 13 (física) caracteres.</param>
/// <param name="Phone">Teléfono.</param>
/// <param name="Email">Correo.</param>
/// <param name="UseInReports">Opt-in explícito para usar la marca en los reportes.</param>
internal sealed record OfficeProfile(string Name, string Rfc, string Phone, string Email, bool UseInReports);

/// <summary>Personalización de reportes para despachos. La marca siempre es OPT-IN.</summary>
internal static class OfficeBranding
{
    /// <summary>Carpeta del perfil activo.</summary>
    internal static string Folder { get; set; } = DefaultFolder;

    internal static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ImportadorGeneral", "Despacho");

    /// <summary>
    /// Both file paths are derived from Folder on every read, so assigning Folder moves the profile
    /// and the logo together.
    /// </summary>
    private static string ProfilePath => Path.Combine(Folder, "despacho.json");
    internal static string LogoPath => Path.Combine(Folder, "logo.png");

    // Validación de formato de RFC: 3–4 letras o &, 6 dígitos de fecha,
    // 3 alfanuméricos de homoclave.
    private static readonly Regex RfcPattern = new(
        @"^[A-ZÑ&]{3,4}\d{6}[A-Z\d]{3}$", RegexOptions.CultureInvariant);

    /// <summary>Único cableado: el servicio de reportes lee la marca de aquí.</summary>
    internal static void Register()
    {
        // This only assigns the provider delegate, so calling it again just replaces it with the
        // same method.
        OfficeReportBrand.Provider = ForReports;
    }

    /// <summary>
    /// Null becomes an empty string. Control characters anywhere, tabs and newlines included, are
    /// removed before the edges are trimmed.
    /// </summary>
    private static string Clean(string? value) =>
        new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();

    /// <summary>
    /// The RFC also loses spaces and hyphens and is uppercased. For example, " abc-010203 xy1"
    /// becomes "abc-010203 xy1" after Clean, then "abc010203xy1", then "ABC010203XY1": three
    /// letters, six digits and three alphanumerics, so 12 characters.
    /// </summary>
    internal static OfficeProfile Normalize(OfficeProfile p) => new(
        Clean(p.Name),
        (Clean(p.Rfc)).Replace(" ", "").Replace("-", "").ToUpperInvariant(),
        Clean(p.Phone),
        Clean(p.Email),
        p.UseInReports);

    /// <summary>null si el perfil es guardable; el mensaje para el despachador si no. Vacío es
    /// válido (= sin marca).</summary>
    internal static string? Validate(OfficeProfile raw)
    {
        // Checks run on the normalized values, so they judge what Save would store. Only the first
        // failing field's message is returned, in the order name, RFC, phone, email.
        var p = Normalize(raw);
        if (p.Name.Length > 120) return "El nombre del despacho admite hasta 120 caracteres.";
        if (p.Rfc.Length > 0 && !RfcPattern.IsMatch(p.Rfc))
            return "El RFC no tiene la estructura de un RFC (12 caracteres para persona moral o 13 para persona física). Puedes dejarlo vacío.";
        if (p.Phone.Length > 0)
        {
            // "ext" or "ext." is removed, in any case, before counting. For "55 1234 5678 ext. 12"
            // this leaves 12 digits plus spaces, and the original is 20 characters long, so it
            // passes. Any other letter makes the phone invalid.
            var stripped = Regex.Replace(p.Phone, @"ext\.?", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var digits = stripped.Count(char.IsDigit);
            if (digits is < 8 or > 15 || p.Phone.Length > 30 || stripped.Any(c => !char.IsDigit(c) && " +-().".IndexOf(c) < 0))
                return "Escribe el teléfono con números (por ejemplo: 55 1234 5678). Puedes dejarlo vacío.";
        }
        if (p.Email.Length > 0 && (p.Email.Length > 100 || !System.Net.Mail.MailAddress.TryCreate(p.Email, out var address)
                                   || address.Address != p.Email || !address.Host.Contains('.')))
            return "El correo no parece válido (por ejemplo: contacto@midespacho.mx). Puedes dejarlo vacío.";
        return null;
    }

    internal static bool IsEmpty(OfficeProfile raw)
    {
        var p = Normalize(raw);
        // Only the four text fields count. UseInReports and the logo are ignored here.
        return p.Name.Length == 0 && p.Rfc.Length == 0 && p.Phone.Length == 0 && p.Email.Length == 0;
    }

    internal static void Clear()
    {
        foreach (var path in new[] { ProfilePath, LogoPath })
            if (File.Exists(path)) File.Delete(path);
        // This runs even when neither file existed.
        OfficeReportBrand.Invalidate();
    }

    internal static OfficeProfile? Load()
    {
        try
        {
            var profile = new FileInfo(ProfilePath);
            // A missing file, or one over 16,384 bytes, yields null without being read. A literal
            // JSON null also yields null, and missing text fields become empty strings. Nothing is
            // validated here; ForReports does that itself.
            if (!profile.Exists || profile.Length > 16_384)
                return null;
            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(ProfilePath));
            return stored == null ? null : new OfficeProfile(stored.Name ?? "", stored.Rfc ?? "", stored.Phone ?? "", stored.Email ?? "", stored.UseInReports);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // Read and parse failures make the profile look absent rather than reaching the
            // caller.
            return null;
        }
    }

    internal static byte[]? LoadLogo()
    {
        try
        {
            var logo = new FileInfo(LogoPath);
            // A stored logo counts only if it is at most 2 MB and its PNG header passes
            // TryPngSize.
            if (!logo.Exists || logo.Length > MaxLogoFileBytes)
                return null;
            var bytes = File.ReadAllBytes(LogoPath);
            return TryPngSize(bytes, out _, out _) ? bytes : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static void Save(OfficeProfile raw, byte[]? logo)
    {
        var text = Validate(raw);
        if (text != null) throw new ArgumentException(text);
        var profile = Normalize(raw);
        // Vaciarlo todo es el "quitar marca".
        if (IsEmpty(profile) && (logo != null && logo.Length == 0 || logo == null && LoadLogo() == null))
        {
            // A null logo means "keep the stored logo", an empty array means "remove it", and a
            // non-empty array replaces it. All fields blank, combined with removal or with no
            // usable stored logo, deletes everything; blank fields with a kept logo are still
            // saved.
            Clear();
            return;
        }

        Directory.CreateDirectory(Folder);
        if (logo is { Length: > 0 })
        {
            // A passed-in logo is checked again for size and PNG header. It is written before the
            // profile, so a rejected logo leaves both files untouched.
            if (logo.Length > MaxLogoFileBytes || !TryPngSize(logo, out _, out _))
                throw new InvalidDataException("El logo no es una imagen PNG válida.");
            WriteAtomic(LogoPath, logo);
        }
        else if (logo is { Length: 0 } && File.Exists(LogoPath))
        {
            File.Delete(LogoPath);
        }
        // The profile carries format version 1 and the UTC save time, and is written as indented
        // JSON.
        WriteAtomic(ProfilePath, JsonSerializer.SerializeToUtf8Bytes(
            new Stored(1, profile.Name, profile.Rfc, profile.Phone, profile.Email, profile.UseInReports, DateTimeOffset.UtcNow),
            new JsonSerializerOptions { WriteIndented = true }));
        OfficeReportBrand.Invalidate();
    }

    private static void WriteAtomic(string path, byte[] bytes)
    {
        // The temp file gets a random name next to the target, so the target is replaced only
        // after the bytes are fully written. The finally block removes the temp file if the move
        // did not happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <returns>La marca activa o null: sesión QA, sin licencia, sin perfil válido,
    /// interruptor apagado o nada que poner.</returns>
    internal static OfficeReportBrandInfo? ForReports()
    {
        if (LocalQaSession.Current != null) return null; // QA prueba el reporte base, no la marca
        // LicenseCheck is a settable delegate, so the license test can be replaced.
        if (!LicenseCheck()) return null;
        var profile = Load();
        // Load has no validation, so the stored profile is validated again here; an opted-out or
        // invalid profile gives no brand.
        if (profile is not { UseInReports: true } || Validate(profile) != null) return null;
        var p = Normalize(profile);
        var logo = LoadLogo();
        var width = 0;
        var height = 0;
        // LoadLogo already checked the header, so this call is mainly there to get the width and
        // height.
        if (logo != null && !TryPngSize(logo, out width, out height))
            logo = null;
        if (IsEmpty(p) && logo is null) return null; // "Usar en mis reportes" sin nada que poner
        // The logo path and size are passed only when a logo exists; otherwise they are null and
        // 0.
        return new OfficeReportBrandInfo(p.Name, p.Rfc, p.Phone, p.Email, logo, logo is null ? null : LogoPath, logo is null ? 0 : width, logo is null ? 0 : height);
    }

    /// <summary>
    /// This is 2,097,152 bytes, the limit for both source images and stored logos.
    /// </summary>
    internal const long MaxLogoFileBytes = 2 * 1024 * 1024;
    internal const int MaxLogoWidth = 600;
    internal const int MaxLogoHeight = 200;
    internal const int MinLogoSide = 16;
    internal const int MaxLogoSourceSide = 10_000;

    /// <summary>Comprobación de licencia de pago para la marca. Inyectable.</summary>
    internal static Func<bool> LicenseCheck { get; set; } = () => LicensingAccess.HasPaidLicense;

    /// <summary>Convierte el logo a PNG. Se admite hasta 10,000 px por lado y se acota
    /// a 600×200 px.</summary>
    internal static byte[] NormalizeLogo(string path)
    {
        // Existence and size are checked before the whole file is read into memory.
        var source = new FileInfo(path);
        if (!source.Exists) throw new FileNotFoundException("No se encontró el archivo del logo.");
        if (source.Length > MaxLogoFileBytes)
            throw new InvalidDataException("El logo pesa más de 2 MB. Usa una imagen más ligera, en PNG o JPG.");
        return NormalizeLogo(File.ReadAllBytes(path));
    }

    internal static byte[] NormalizeLogo(byte[] bytes)
    {
        if (bytes.Length > MaxLogoFileBytes)
            throw new InvalidDataException("El logo pesa más de 2 MB. Usa una imagen más ligera, en PNG o JPG.");
        // Only the leading signature bytes are checked here: four for PNG, three for JPEG. A file
        // that passes can still fail to decode below.
        var signaturePng = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47;
        var signatureJpg = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
        if (!signaturePng && !signatureJpg)
            throw new InvalidDataException("El logo debe ser una imagen PNG o JPG.");
        System.Windows.Media.Imaging.BitmapSource frame;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // OnLoad decodes the pixels before the memory stream is disposed. Any of the listed
            // decoder errors is turned into one InvalidDataException with a message for the user.
            frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
                stream,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat | System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        }
        catch (Exception ex) when (ex is NotSupportedException or System.IO.FileFormatException or ArgumentException or InvalidOperationException or System.IO.IOException or COMException)
        {
            throw new InvalidDataException("No se pudo leer la imagen del logo. Guárdala otra vez como PNG o JPG e inténtalo de nuevo.");
        }
        var sourceWidth = frame.PixelWidth;
        var sourceHeight = frame.PixelHeight;
        // Each side of the source must be between 16 and 10,000 pixels.
        if (sourceWidth < MinLogoSide || sourceHeight < MinLogoSide)
            throw new InvalidDataException("El logo es demasiado pequeño (mínimo 16 × 16 píxeles).");
        if (sourceWidth > MaxLogoSourceSide || sourceHeight > MaxLogoSourceSide)
            throw new InvalidDataException("El logo es demasiado grande (máximo 10,000 píxeles por lado).");
        // The scale is never above 1, so logos are never enlarged. A 1200×300 source gets min(1,
        // min(0.5, 0.667)) = 0.5 and becomes 600×150; a 300×100 source gets min(1, 2) = 1 and
        // keeps its size.
        var scale = Math.Min(1d, Math.Min(MaxLogoWidth / (double)sourceWidth, MaxLogoHeight / (double)sourceHeight));
        // Every frame is converted to premultiplied BGRA before any scaling and PNG encoding.
        System.Windows.Media.Imaging.BitmapSource resized = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            frame, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        if (scale < 1)
            resized = new System.Windows.Media.Imaging.TransformedBitmap(
                resized, new System.Windows.Media.ScaleTransform(scale, scale));
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(resized));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>Lee ANCHO×ALTO de la cabecera PNG (IHDR) sin decodificar píxeles.</summary>
    internal static bool TryPngSize(byte[] png, out int width, out int height)
    {
        // Width and height are read as big-endian 32-bit values from bytes 16–23, after the
        // signature and the IHDR chunk type are checked. Bytes 00 00 02 58 give 600. A value with
        // the top bit set comes out negative and fails the > 0 test; the 600×200 limit is not
        // applied here.
        width = height = 0;
        if (png.Length < 24 || png[0] != 0x89 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47
            || png[12] != 0x49 || png[13] != 0x48 || png[14] != 0x44 || png[15] != 0x52) return false; // IHDR
        width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        return width is > 0 and <= MaxLogoSourceSide && height is > 0 and <= MaxLogoSourceSide;
    }

    /// <summary>
    /// This is the on-disk shape of despacho.json. Load maps only the five profile fields back, and
    /// replaces null strings with empty ones.
    /// </summary>
    private sealed record Stored(int Version, string Name, string Rfc, string Phone, string Email, bool UseInReports, DateTimeOffset UpdatedUtc);
}
