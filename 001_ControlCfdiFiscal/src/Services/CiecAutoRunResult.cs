/*
 * Immutable record holding paused and cancelled flags plus a summary text.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace ControlCfdiFiscal.Services;

internal sealed record CiecAutoRunResult(bool Paused, bool Cancelled, string Summary);
