namespace ControlCfdiFiscal.Core.Platforms;

// Coordinador → adaptador: snapshot neutro y de solo lectura. No publica ningún motor real
public sealed record PlatformSnapshot(
    string Rfc, string Company, string Period, string ModuleLabel, string Rules,
    DateTimeOffset GeneratedUtc, string State, string InputFingerprint,
    PlatformResult Result, string InputsJson, IReadOnlyList<Pm601ReportTable> Tables);
