// Local stand-in for the CIEC sidecar (CiecHttp\runtime\php\php.exe … worker.php) and the SAT portal
// behind it, started by tests only (never part of the product). It speaks the JSON-lines protocol
// CiecHttpClient and CiecTlsChain read and serves the CFDI XML of a local folder:
//   args: <xml folder> <password> <captcha text> [errno of the tls-check for portalcfdi]
//   stdout {"event":"ready"}, then one stdin line:
//   {"action":"tls-check"}   -> {"event":"tls-check","hosts":[{"host":…,"errno":…},…]}
//   {"command":"download",…} -> status access; one captcha round (a PNG of the text, checked against
//     the answer; a wrong answer or password ends in failed ciec-login-form-returned); created;
//     interval + progress per direction and day; each XML of that RFC, direction and day copied to
//     <folder>/<Direction>/<UUID>.xml; the schema-2 Resultado-HTTP-CIEC.json; finished.
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

// Writes each event as one JSON line on stdout and flushes it, and reads the request and later the
// captcha answer as single stdin lines. It returns 0 after the tls-check reply, after a failed
// login and after a finished run. A non-empty resume value reuses the folder of that report path
// instead of creating a new CIEC-HTTP folder under root. An XML already there with identical bytes
// counts as Existing rather than New. Found, New and Existing accumulate across all directions and
// days, so each progress event carries running totals. The report is written to a .tmp file and
// then moved over any earlier one.
static void Emit(object value) { Console.Out.WriteLine(JsonSerializer.Serialize(value)); Console.Out.Flush(); }
static string D(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

Emit(new { @event = "ready" });
using var request = JsonDocument.Parse(Console.ReadLine() ?? "{}");
var root = request.RootElement;
if (root.TryGetProperty("action", out var action) && action.GetString() == "tls-check")
{
    var errno = args.Length > 3 ? int.Parse(args[3], CultureInfo.InvariantCulture) : 0;
    Emit(new { @event = "tls-check", hosts = new object[] { new { host = "portalcfdi.facturaelectronica.sat.gob.mx", errno }, new { host = "cfdiau.sat.gob.mx", errno = 0 } } });
    return 0;
}
string Text(string name) => root.GetProperty(name).GetString()!;
var (rfc, direction, resume) = (Text("rfc"), Text("direction"), Text("resume"));
var from = DateTime.ParseExact(Text("from"), "yyyy-MM-dd", CultureInfo.InvariantCulture);
var to = DateTime.ParseExact(Text("to"), "yyyy-MM-dd", CultureInfo.InvariantCulture);

Emit(new { @event = "status", stage = "access" });
var id = Guid.NewGuid().ToString("N");
Emit(new { @event = "captcha", id, mime = "image/png", image = Convert.ToBase64String(Png(args[2])) });
using (var answer = JsonDocument.Parse(Console.ReadLine() ?? "{}"))
    if (answer.RootElement.GetProperty("id").GetString() != id || !string.Equals(answer.RootElement.GetProperty("answer").GetString(), args[2], StringComparison.OrdinalIgnoreCase) || Text("password") != args[1])
    {
        Emit(new { @event = "failed", code = "ciec-login-form-returned" });
        return 0;
    }

var folder = resume != "" ? Path.GetDirectoryName(resume)! : Path.Combine(Text("root"), "CIEC-HTTP-" + Guid.NewGuid().ToString("N"));
var report = Path.Combine(folder, "Resultado-HTTP-CIEC.json");
Directory.CreateDirectory(folder);
Emit(new { @event = "created", report, folder });
Emit(new { @event = "status", stage = "query" });
var documents = Directory.EnumerateFiles(args[0], "*.xml").Select(path =>
{
    var bytes = File.ReadAllBytes(path);
    var cfdi = XDocument.Parse(Encoding.UTF8.GetString(bytes)).Root!;
    string Rfc(string party) => cfdi.Elements().First(e => e.Name.LocalName == party).Attribute("Rfc")!.Value;
    var uuid = Guid.Parse(cfdi.Descendants().First(e => e.Name.LocalName == "TimbreFiscalDigital").Attribute("UUID")!.Value).ToString("D").ToUpperInvariant();
    return (Bytes: bytes, Uuid: uuid, Issuer: Rfc("Emisor"), Receiver: Rfc("Receptor"), Day: DateTime.Parse(cfdi.Attribute("Fecha")!.Value, CultureInfo.InvariantCulture).Date);
}).ToArray();
var directions = direction == "Ambos" ? new[] { "Emitidos", "Recibidos" } : [direction];
List<object> plan = [], rows = [];
int found = 0, fresh = 0, existing = 0;
object Counts() => new { Found = found, Validated = found, New = fresh, Existing = existing, Pending = 0, Failed = 0, Unavailable = 0, Conflicts = 0, UnresolvedIntervals = 0, SaturatedSeconds = 0 };
Emit(new { @event = "status", stage = "download" });
foreach (var side in directions)
    for (var day = from; day <= to; day = day.AddDays(1))
    {
        var hits = documents.Where(d => d.Day == day && (side == "Emitidos" ? d.Issuer : d.Receiver).Equals(rfc, StringComparison.OrdinalIgnoreCase)).ToArray();
        Emit(new { @event = "interval", from = D(day) + "T00:00:00", to = D(day) + "T23:59:59", count = hits.Length });
        foreach (var d in hits)
        {
            var target = Path.Combine(folder, side, d.Uuid + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(d.Bytes)) existing++;
            else { File.WriteAllBytes(target, d.Bytes); fresh++; }
            rows.Add(new { UUID = d.Uuid, Direction = side, State = "validated", Code = (string?)null, File = d.Uuid + ".xml", Day = D(day), Fecha = D(day), SHA256 = Convert.ToHexString(SHA256.HashData(d.Bytes)), Bytes = d.Bytes.LongLength });
        }
        found += hits.Length;
        plan.Add(new { Direction = side, Day = D(day), State = "resolved", SaturatedSeconds = Array.Empty<string>() });
        Emit(new { @event = "progress", direction = side, day = D(day), counts = Counts() });
    }
File.WriteAllText(report + ".tmp", JsonSerializer.Serialize(new
{
    Schema = 2, ReadyForExport = true, Status = "finished", Failure = (string?)null, RFC = rfc, From = D(from), To = D(to), RequestedDirections = directions,
    CoverageConfirmed = false, CredentialsSaved = false, CookieJarPersisted = false, MaxInventoryRows = 20000, MaxXmlBytes = 536870912L,
    Plan = plan, Rows = rows, Counts = Counts()
}));
File.Move(report + ".tmp", report, true);
Emit(new { @event = "finished", report, folder, ready = true });
return 0;

// The captcha text drawn in a 3x5 pixel font, scaled 4x, as an 8-bit grey PNG.
static byte[] Png(string text)
{
    int[] font = [0x7B6F, 0x2C97, 0x73E7, 0x73CF, 0x5BC9, 0x79CF, 0x79EF, 0x7249, 0x7BEF, 0x7BCF, 0x2BED, 0x6BAE, 0x3923, 0x6B6E, 0x79A7, 0x79A4, 0x396B, 0x5BED,
        0x7497, 0x126A, 0x5BAD, 0x4927, 0x5FED, 0x6B6D, 0x2B6A, 0x6BA4, 0x2B73, 0x6BAD, 0x388E, 0x7492, 0x5B6F, 0x5B6A, 0x5BFD, 0x5AAD, 0x5A92, 0x72A7];
    const int scale = 4;
    int width = (text.Length * 4 + 1) * scale, height = 7 * scale;
    var pixels = new MemoryStream();
    for (int y = 0; y < height; y++)
    {
        pixels.WriteByte(0);
        for (int x = 0; x < width; x++)
        {
            int gx = x / scale - 1, gy = y / scale - 1, glyph = gx >= 0 && gx / 4 < text.Length ? "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ".IndexOf(char.ToUpperInvariant(text[gx / 4])) : -1;
            bool ink = glyph >= 0 && gy is >= 0 and < 5 && gx % 4 < 3 && (font[glyph] >> (14 - gy * 3 - gx % 4) & 1) == 1;
            pixels.WriteByte(ink ? (byte)0 : (byte)255);
        }
    }
    var compressed = new MemoryStream();
    using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) pixels.WriteTo(zlib);
    var header = new byte[13];
    BinaryPrimitives.WriteInt32BigEndian(header, width);
    BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
    header[8] = 8;
    var png = new MemoryStream();
    png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
    foreach (var (type, data) in new[] { ("IHDR", header), ("IDAT", compressed.ToArray()), ("IEND", Array.Empty<byte>()) })
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var field = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(field, data.Length); png.Write(field);
        png.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (var b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
        BinaryPrimitives.WriteUInt32BigEndian(field, ~crc); png.Write(field);
    }
    return png.ToArray();
}
