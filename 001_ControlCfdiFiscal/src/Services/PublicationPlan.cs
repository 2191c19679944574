/*
 * Holds a publication plan's version, source batch and hash, output scope and parts in one
 * positional record.
 */
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ControlCfdiFiscal.Services;

/// <summary>
/// Record equality compares Parts by array reference, not by element contents.
/// </summary>
internal sealed record PublicationPlan(
    int Version,
    string SourceBatch,
    string SourceHash,
    OutputScope Scope,
    PublicationPart[] Parts);
