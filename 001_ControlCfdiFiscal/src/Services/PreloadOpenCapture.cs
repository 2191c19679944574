using Core = ControlCfdiFiscal.Core.PreloadProfiles;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Pairs a preload context with its year capture.
/// </summary>
public sealed record PreloadOpenCapture(Core.PreloadContext Context, Core.PreloadYearCapture Capture);
