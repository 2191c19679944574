/*
 * Declares a two-way byte-array conversion: Protect takes plain bytes and Unprotect takes
 * encrypted ones.
 */
namespace ControlCfdiFiscal.Services;

internal interface ISavedFielProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] encrypted);
}
