/*
 * Data records for a captcha and for an HTTP result, ready by default.
 */
namespace ControlCfdiFiscal.Services;

internal sealed record CiecCaptcha(string Id, byte[] Image);
internal sealed record CiecHttpResult(string Report, string Folder, bool Ready = true);
