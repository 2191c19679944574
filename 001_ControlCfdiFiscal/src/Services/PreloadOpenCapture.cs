/*
 * Pairs a preload context with the captured year data it opens.
 */
using Profiles = ControlCfdiFiscal.Core.PreloadProfiles;

namespace ControlCfdiFiscal.Services;

public sealed record PreloadOpenCapture(Profiles.PreloadContext Context, Profiles.PreloadYearCapture Capture);
